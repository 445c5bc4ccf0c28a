/*
 * Describes the runtime configuration as a list of per-service address settings. It can be read
 * both by protobuf-net and through the ICanDeserializeBase property hooks. The protobuf contract
 * uses snake_case field names, while the SetProperty path matches camelCase names. IExtensible
 * keeps fields outside the contract so they survive a read and write.
 */
using System.Collections.Generic;
using ProtoBuf;
using Tallelor.Utility;
using System.ComponentModel;

namespace Tallelor.System
{
    [ProtoContract]
    public class RuntimeConfiguration : ICanDeserializeBase, IExtensible
    {
        private IExtension __pbn__extensionData;

        #region Properties

        /// <summary>
        /// The list has no setter, so deserialization adds to the existing instance.
        /// </summary>
        [ProtoMember(1, Name = "services")]
        public List<ServiceConfiguration> Services { get; } = new List<ServiceConfiguration>();

        #endregion

        #region Functions

        internal override void SetProperty(string propertyName, string value)
        {
            base.SetProperty(propertyName, value);
        }

        /// <summary>
        /// Every nested object becomes a new ServiceConfiguration appended to Services, whatever
        /// the property name. Each service entry in the input therefore adds one element, in input
        /// order.
        /// </summary>
        internal override ICanDeserializeBase CreatePropertyObject(string propertyName)
        {
            var newConfig = new ServiceConfiguration();
            Services.Add(newConfig);
            return newConfig;
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        #endregion
    }

    [ProtoContract]
    public class ServiceConfiguration : ICanDeserializeBase, IExtensible
    {
        private IExtension __pbn__extensionData;

        #region Properties

        /// <summary>
        /// Because DefaultValue matches the initializer, protobuf-net leaves empty strings out of
        /// the output, and an absent field reads back as empty.
        /// </summary>
        [ProtoMember(2, Name = "service_name"), DefaultValue("")]
        public string ServiceName { get; set; } = "";

        [ProtoMember(3, Name = "listen_address"), DefaultValue("")]
        public string ListenAddress { get; set; } = "";

        [ProtoMember(4, Name = "connection_address"), DefaultValue("")]
        public string ConnectionAddress { get; set; } = "";

        [ProtoMember(5, Name = "notification_listen_address"), DefaultValue("")]
        public string NotificationListenAddress { get; set; } = "";

        [ProtoMember(6, Name = "notification_connection_address"), DefaultValue("")]
        public string NotificationConnectionAddress { get; set; } = "";

        #endregion

        #region Functions

        /// <summary>
        /// Property names must match exactly. An unknown name is ignored, and the value is stored
        /// without checks.
        /// </summary>
        internal override void SetProperty(string propertyName, string value)
        {
            if(propertyName == "serviceName")
                ServiceName = value;
            if(propertyName == "connectionAddress")
                ConnectionAddress = value;
            if(propertyName == "listenAddress") 
                ListenAddress = value;
            if(propertyName == "notificationConnectionAddress")
                NotificationConnectionAddress = value;
            if(propertyName == "notificationListenAddress") 
                NotificationListenAddress = value;
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        #endregion
    }
}
