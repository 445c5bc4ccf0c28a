/*
 * Describes one device tied to an account: the device's Guid, the groop name it is listed under,
 * and its description, serial number and part number as text.
 */
using System;
using System.Runtime.Serialization;

namespace Tallelor.Spark.DataTransferObjects
{
    [DataContract]
    public class AccountDeviceDTO : DataTransferObjectBase
    {
        [DataMember]
        public string GroopName { get; set; }

        [DataMember]
        public Guid DeviceID { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string PartNumber { get; set; }
    }
}
