/*
 * Protobuf enum of topic operation outcomes; Success is zero, the protobuf default.
 */
using ProtoBuf;

namespace Tallelor.Services.Iot
{
    [ProtoContract]
    public enum TopicResultStatus
    {
        [ProtoEnum(Name = "SUCCESS")]
        Success = 0,
        [ProtoEnum(Name = "ERROR")]
        Error = 1
    }
}
