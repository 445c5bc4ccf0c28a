/*
 * Protobuf-net contracts for the network service's requests, replies and notifications. Each one
 * implements IExtensible so that unknown fields survive a round trip. String members pair
 * DefaultValue("") with an "" initializer, so an empty string is not written and a missing field
 * reads back as empty rather than null. List members are get-only and created up front, and on
 * reading protobuf-net adds the entries to that existing list.
 */
using ProtoBuf;
using System.Collections.Generic;
using System.ComponentModel;

namespace Tallelor.Services.Network
{
    /// <summary>
    /// Names one adapter. EnableAdapter and DisableAdapter match AdapterId exactly against the
    /// known adapters with First, which throws when none matches. GetIPInfo instead matches it
    /// against the operating system's interface names.
    /// </summary>
    [ProtoContract]
    public class AdapterRequest : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "adapter_id"), DefaultValue("")]
        public string AdapterId { get; set; } = "";
    }

    [ProtoContract]
    public class AvailableAdapters : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// GetAdapters fills this list with AddRange from a freshly read adapter list.
        /// </summary>
        [ProtoMember(1, Name = "adapters")]
        public List<AdapterInfo> Adapters { get; } = new List<AdapterInfo>();
    }

    /// <summary>
    /// The addresses are kept as plain text and are not parsed or validated in this contract.
    /// </summary>
    [ProtoContract]
    public class IPConfiguration : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "connection_type")]
        public IPAddressConfiguration ConnectionType { get; set; }
        [ProtoMember(2, Name = "ip_address"), DefaultValue("")]
        public string IPAddress { get; set; } = "";
        [ProtoMember(3, Name = "gateway_ip"), DefaultValue("")]
        public string GatewayIP { get; set; } = "";
        [ProtoMember(4, Name = "dns"), DefaultValue("")]
        public string Dns { get; set; } = "";
    }

    /// <summary>
    /// No settings are read or written yet (NetworkServiceHelper's access point calls are empty).
    /// </summary>
    [ProtoContract]
    public class AccessPointConfiguration : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// NetworkPlatformImplementationBase.Init builds one of these per adapter, with the mode taken
    /// from the adapter type. UpdateConfiguration replaces the stored object for the same AdapterId
    /// as a whole, and the stored object is what the next enable passes on.
    /// </summary>
    [ProtoContract]
    public class AdapterConfiguration : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "adapter_id"), DefaultValue("")]
        public string AdapterId { get; set; } = "";
        [ProtoMember(2, Name = "adapter_mode")]
        public AdapterMode AdapterMode { get; set; }
        /// <summary>
        /// No initializer, so this member and AccessPointConfiguration are null until they are set
        /// or read from a message.
        /// </summary>
        [ProtoMember(3, Name = "client_configuration")]
        public IPConfiguration ClientConfiguration { get; set; }
        [ProtoMember(4, Name = "access_point_configuration")]
        public AccessPointConfiguration AccessPointConfiguration { get; set; }
        [ProtoMember(5, Name = "override_mac_address"), DefaultValue("")]
        public string OverrideMacAddress { get; set; } = "";
        [ProtoMember(6, Name = "save_as_default")]
        public bool SaveAsDefault { get; set; }
    }

    /// <summary>
    /// An empty IPAddress means the adapter has no IPv4 address. WaitForIPAddress keeps polling
    /// GetIPInfo until it gets a non-empty value or times out.
    /// </summary>
    [ProtoContract]
    public class IPInfo : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "ip_address"), DefaultValue("")]
        public string IPAddress { get; set; } = "";
    }

    [ProtoContract]
    public class WirelessNetworkInfo : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "ssid"), DefaultValue("")]
        public string Ssid { get; set; } = "";
        [ProtoMember(2, Name = "signal_level")]
        public int SignalLevel { get; set; }
        [ProtoMember(3, Name = "security_type")]
        public SecurityType SecurityType { get; set; }
        [ProtoMember(4, Name = "state")]
        public WirelessConnectionState State { get; set; }
    }

    /// <summary>
    /// Discover returns this from the platform; AdapterId tells which adapter the scan belongs to.
    /// </summary>
    [ProtoContract]
    public class WirelessNetworkInfoList : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "adapter_id"), DefaultValue("")]
        public string AdapterId { get; set; } = "";
        [ProtoMember(2, Name = "networks")]
        public List<WirelessNetworkInfo> Networks { get; } = new List<WirelessNetworkInfo>();
    }

    /// <summary>
    /// Handed unchanged to the platform's OnGetProfiles.
    /// </summary>
    [ProtoContract]
    public class ProfileRequest : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "adapter_id"), DefaultValue("")]
        public string AdapterId { get; set; } = "";
        [ProtoMember(2, Name = "use_os_profiles")]
        public bool UseOSProfiles { get; set; }
    }

    /// <summary>
    /// Also the JSON form of the saved profiles file (NetworkProfileHelper).
    /// </summary>
    [ProtoContract]
    public class NetworkProfilesList : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "adapter_id"), DefaultValue("")]
        public string AdapterId { get; set; } = "";
        /// <summary>
        /// Each saved profile has the same type as a connection request.
        /// </summary>
        [ProtoMember(2, Name = "network_profiles")]
        public List<WirelessConnectionRequest> NetworkProfiles { get; } = new List<WirelessConnectionRequest>();
    }

    /// <summary>
    /// Same three fields as WirelessConnectionResponse; only the message type tells a pushed
    /// notification from a reply.
    /// </summary>
    [ProtoContract]
    public class WirelessConnectionNotification : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "adapter_id"), DefaultValue("")]
        public string AdapterId { get; set; } = "";
        [ProtoMember(2, Name = "state")]
        public WirelessConnectionState State { get; set; }
        [ProtoMember(3, Name = "ssid"), DefaultValue("")]
        public string Ssid { get; set; } = "";
    }

    [ProtoContract]
    public class WirelessConnectionResponse : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "adapter_id"), DefaultValue("")]
        public string AdapterId { get; set; } = "";
        [ProtoMember(2, Name = "state")]
        public WirelessConnectionState State { get; set; }
        [ProtoMember(3, Name = "ssid"), DefaultValue("")]
        public string Ssid { get; set; } = "";
    }
}
