/*
 * Protobuf-net enums for wireless security and client connection state. Each ProtoEnum Name fixes
 * the text used in a generated schema, while the numeric value is what travels on the wire.
 * Neither should change once messages are exchanged.
 */
using ProtoBuf;

namespace Tallelor.Services.Network
{
    [ProtoContract]
    public enum SecurityType
    {
        [ProtoEnum(Name = @"NO_SECURITY")]
        NoSecurity = 0,
        [ProtoEnum(Name = @"WPA")]
        Wpa = 1,
        [ProtoEnum(Name = @"WPA2")]
        Wpa2 = 2,
        [ProtoEnum(Name = @"NOT_SUPPORTED_TYPE")]
        NotSupportedType = 0xff
    }

    [ProtoContract]
    public enum WirelessConnectionState
    {
        [ProtoEnum(Name = @"CLIENT_READY")]
        ClientReady = 0,
        /// <summary>
        /// No member uses 1, so the values jump from ClientReady (0) to ClientDiscovering (2).
        /// </summary>
        [ProtoEnum(Name = @"CLIENT_DISCOVERING")]
        ClientDiscovering = 2,
        [ProtoEnum(Name = @"CLIENT_IDENTIFYING")]
        ClientIdentifying = 3,
        [ProtoEnum(Name = @"CLIENT_WAITING_FOR_IP")]
        ClientWaitingForIp = 4,
        [ProtoEnum(Name = @"CLIENT_WAITING_FOR_TIME")]
        ClientWaitingForTime = 5,
        [ProtoEnum(Name = @"CLIENT_CONNECTING")]
        ClientConnecting = 6,
        [ProtoEnum(Name = @"CLIENT_CONNECTED")]
        ClientConnected = 7,
        [ProtoEnum(Name = @"CLIENT_DISCONNECTING")]
        ClientDisconnecting = 8,
        [ProtoEnum(Name = @"CLIENT_DISCONNECTED")]
        ClientDisconnected = 9,
        [ProtoEnum(Name = @"CLIENT_CONNECTION_FAILED")]
        ClientConnectionFailed = 10,
        [ProtoEnum(Name = @"CLIENT_CONNECTION_SIGNAL_CHANGED")]
        ClientConnectionSignalChanged = 11
    }

}
