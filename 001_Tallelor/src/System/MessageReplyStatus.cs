/*
 * Protobuf-net reply status. Undetermined at 0 means an unset status reads as neither Success nor
 * Error, and Timeout and Cancelled add further outcomes.
 */
using ProtoBuf;

namespace Tallelor.System
{
    [ProtoContract]
    public enum MessageReplyStatus
    {
        [ProtoEnum(Name = @"UNDETERMINED")]
        Undetermined = 0,
        [ProtoEnum(Name = @"ERROR")]
        Error = 1,
        [ProtoEnum(Name = @"SUCCESS")]
        Success = 2,
        [ProtoEnum(Name = @"TIMEOUT")]
        Timeout = 3,
        [ProtoEnum(Name = @"CONTINUE")]
        Continue = 4,
        [ProtoEnum(Name = @"CANCELLED")]
        Cancelled = 5
    }
}
