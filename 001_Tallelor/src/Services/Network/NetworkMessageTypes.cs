/*
 * Declares the message ids of the network service as a protobuf enum nested in an otherwise empty
 * contract. Each member carries both the name used in the schema and the number sent on the wire.
 */
using ProtoBuf;

namespace Tallelor.Services.Network
{
    [ProtoContract]
    public class NetworkMessageTypes : IExtensible
    {
        /// <summary>
        /// Keeps fields this contract does not know through a deserialize and serialize round trip.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Numeric values are the wire ids; requests first, then the notifications the service
        /// pushes unasked.
        /// </summary>
        [ProtoContract]
        public enum Ids
        {
            /// <summary>
            /// Zero is the protobuf default, so an id that was never set reads as None.
            /// </summary>
            [ProtoEnum(Name = "NONE")]
            None = 0,
            [ProtoEnum(Name = "GET_ADAPTERS")]
            GetAdapters = 1,
            [ProtoEnum(Name = "GET_ADAPTER_CONFIGURATION")]
            GetAdapterConfiguration = 2,
            [ProtoEnum(Name = "SET_ADAPTER_CONFIGURATION")]
            SetAdapterConfiguration = 3,
            [ProtoEnum(Name = "ENABLE_ADAPTER")]
            EnableAdapter = 4,
            [ProtoEnum(Name = "DISABLE_ADAPTER")]
            DisableAdapter = 5,
            [ProtoEnum(Name = "DISCOVER_NETWORKS")]
            DiscoverNetworks = 6,
            [ProtoEnum(Name = "GET_NETWORK_PROFILES")]
            GetNetworkProfiles = 7,
            [ProtoEnum(Name = "SET_NETWORK_PROFILES")]
            SetNetworkProfiles = 8,
            [ProtoEnum(Name = "CONNECT_TO_NETWORK")]
            ConnectToNetwork = 9,
            [ProtoEnum(Name = "DISCONNECT_NETWORK")]
            DisconnectNetwork = 10,
            [ProtoEnum(Name = "GET_IP_INFO")]
            GetIPInfo = 11,

            /// <summary>
            /// The jump from 11 to 100 leaves room for more requests without touching the
            /// notification numbers. Changing any number here breaks compatibility with peers built
            /// with the old values.
            /// </summary>
            [ProtoEnum(Name = "CONNECTION_STATE_NOTIFICATION")]
            ConnectionStateNotification = 100,
            [ProtoEnum(Name = "NETWORK_ADAPTER_READY")]
            NetworkAdapterReady = 101,
            [ProtoEnum(Name = "WIRELESS_SIGNAL_CHANGED")]
            WirelessSignalChanged = 102
        }
    }
}
