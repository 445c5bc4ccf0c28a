/*
 * Protobuf enum of three topic delivery guarantees, numbered 0 to 2.
 */
using ProtoBuf;

namespace Tallelor.Services.Iot
{
    [ProtoContract]
    public enum TopicQualityOfService
    {
        [ProtoEnum(Name = "AT_MOST_ONCE")]
        AtMostOnce = 0,
        [ProtoEnum(Name = "AT_LEAST_ONCE")]
        AtLeastOnce = 1,
        [ProtoEnum(Name = "EXACTLY_ONCE")]
        ExactlyOnce = 2
    }
}
