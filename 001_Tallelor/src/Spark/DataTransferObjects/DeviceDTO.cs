using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    /// <summary>
    /// Wrapper class that is used to transmit device search results.
    /// </summary>
    [DataContract]
    public class DeviceSearchResultsDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the count of search results.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        [DataMember]
        public int Count { get; set; }

        /// <summary>
        /// Gets or sets the device dt os.
        /// </summary>
        /// <value>
        /// The device dt os.
        /// </value>
        [DataMember]
        public DeviceDTOCollection Devices { get; set; } = new DeviceDTOCollection();
    }

    /// <summary>
    /// Collection of devices.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.DataTransferObjects.DeviceDTO&gt;" />
    [CollectionDataContract]
    public class DeviceDTOCollection : List<DeviceDTO> { }

    /// <summary>
    /// Contains information about an Spark device.
    /// This is not for Moxa devices.
    /// </summary>
    [DataContract]
    public class DeviceDTO : DataTransferObjectBase
    {

        /// <summary>
        /// Gets or sets the name of the device group.
        /// </summary>
        /// <value>
        /// The name of the group.
        /// </value>
        [DataMember]
        public string GroopName { get; set; }

        /// <summary>
        /// Gets or sets the groop identifier.
        /// </summary>
        /// <value>
        /// The groop identifier.
        /// </value>
        [DataMember]
        public Guid GroopID { get; set; }

        /// <summary>
        /// Gets or sets the device identifier.
        /// </summary>
        /// <value>
        /// The device identifier.
        /// </value>
        [DataMember]
        public Guid DeviceID { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        [DataMember]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the replaced device identifier.
        /// </summary>
        /// <value>
        /// The replaced device identifier.
        /// </value>
        [DataMember]
        public Guid? ReplacedDeviceID { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the part number.
        /// </summary>
        [DataMember]
        public string PartNumber { get; set; }

        /// <summary>
        /// Gets or sets the key associated with this device.
        /// </summary>
        [DataMember]
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [update key].
        /// </summary>
        [DataMember]
        public bool UpdateKey { get; set; }

        /// <summary>
        /// Use device ID for lookup instead of device key. Defaults to true.
        /// </summary>
        [DataMember]
        public bool UseDeviceIDForLookup { get; set; } = true;

        /// <summary>
        /// Gets or sets the account device data transfer objects.
        /// </summary>
        /// <value>
        /// The account device data transfer objects.
        /// </value>
        [DataMember]
        public AccountDeviceDTOCollection AccountDevices { get; set; }
    }

    /// <summary>
    /// Container for DeviceHistoryInfoDTO objects
    /// <seealso cref="System.Collections.Generic.List&lt;Tallelor.Spark.DataTransferObjects.DeviceHistoryInfoDTO&gt;" />
    /// </summary>
    [CollectionDataContract]
    public class DeviceHistoryInfoDTOCollection : List<DeviceHistoryInfoDTO> { }

    /// <summary>
    /// <para>
    /// DTO for device history information. Records are created when a container
    /// is uninstalled from a device. History records can be recorded on the 
    /// device and uploaded back to Spark.
    /// </para>
    /// </summary>
    /// <seealso cref="Tallelor.Spark.DataTransferObjects.DataTransferObjectBase" />
    [DataContract]
    public class DeviceHistoryInfoDTO : DataTransferObjectBase
    {
        #region Public Members 

        /// <summary>
        /// Gets or sets the release identifier.
        /// </summary>
        /// <value>
        /// The release identifier.
        /// </value>
        [DataMember]
        public Guid ReleaseID { get; set; }

        /// <summary>
        /// Gets or sets the name of the container.
        /// </summary>
        /// <value>
        /// The name of the container.
        /// </value>
        [DataMember]
        public string ContainerName { get; set; }

        /// <summary>
        /// Gets or sets the name of the release.
        /// </summary>
        /// <value>
        /// The name of the release.
        /// </value>
        [DataMember]
        public string ReleaseName { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the name of the channel.
        /// </summary>
        /// <value>
        /// The name of the channel.
        /// </value>
        [DataMember]
        public string ChannelName { get; set; }

        /// <summary>
        /// Gets or sets the date recorded.
        /// </summary>
        /// <value>
        /// The date recorded.
        /// </value>
        [DataMember]
        public DateTime DateRecorded { get; set; }

        /// <summary>
        /// Gets or sets the type of the history event.
        /// </summary>
        /// <value>
        /// The type of the device history.
        /// </value>
        [DataMember]
        public SparkDeviceHistoryType DeviceHistoryType { get; set; }

        #endregion
    }

    /// <summary>
    /// Defines attributes transmitted for Device factory information.
    /// </summary>
    /// <seealso cref="Tallelor.Spark.DataTransferObjects.DataTransferObjectBase" />
    [DataContract]
    public class DeviceFactoryInfoDTO : DataTransferObjectBase
    {
        /// <summary>
        /// Gets or sets the device hardware identifier.
        /// </summary>
        /// <value>
        /// The device hardware identifier.
        /// </value>
        [DataMember]
        public string DeviceHardwareID { get; set; }

        /// <summary>
        /// Gets or sets the platform family.
        /// </summary>
        /// <value>
        /// The platform family.
        /// </value>
        [DataMember]
        public string PlatformFamily { get; set; }

        /// <summary>
        /// Gets or sets the platform qualifier.
        /// </summary>
        /// <value>
        /// The platform qualifier.
        /// </value>
        [DataMember]
        public string PlatformQualifier { get; set; }

        /// <summary>
        /// Gets or sets the device ID.
        /// </summary>
        /// <value>
        /// The device ID.
        /// </value>
        [DataMember]
        public Guid DeviceID { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        [DataMember]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the part number.
        /// </summary>
        /// <value>
        /// The part number.
        /// </value>
        [DataMember]
        public string PartNumber { get; set; }

        /// <summary>
        /// Gets or sets the mac address.
        /// </summary>
        /// <value>
        /// The mac address.
        /// </value>
        [DataMember]
        public string MacAddress { get; set; }

        /// <summary>
        /// Gets or sets the factory information. 
        /// This field contains general information for device factory loaded. This
        /// data should be base64 encoded.
        /// </summary>
        /// <value>
        /// The factory information.
        /// </value>
        [DataMember]
        public string FactoryInfo { get; set; }
    }
}
