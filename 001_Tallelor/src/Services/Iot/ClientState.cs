/*
 * Protobuf enum of connection and topic-subscription states for an IoT client; NoState is zero,
 * the value protobuf gives an unset field.
 */
using ProtoBuf;

namespace Tallelor.Services.Iot
{
    [ProtoContract]
    public enum ClientState
    {
        [ProtoEnum(Name = "NO_STATE")]
        NoState = 0,
        [ProtoEnum(Name = "CONNECTED")]
        Connected = 1,
        [ProtoEnum(Name = "TOPIC_SUBSCRIBED")]
        TopicSubscribed = 2,
        [ProtoEnum(Name = "TOPIC_UNSUBSCRIBED")]
        TopicUnsubscribed = 3,
        [ProtoEnum(Name = "DISCONNECTED")]
        Disconnected = 4,
        [ProtoEnum(Name = "CONNECTION_ERROR")]
        ConnectionError = 5
    }
}
