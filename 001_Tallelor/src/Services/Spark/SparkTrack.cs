/*
 * Protobuf-net enum of release tracks. NoTrack is 99, apart from the 0–3 tracks, and each Name
 * fixes its schema text.
 */
using ProtoBuf;

namespace Tallelor.Services.Spark
{
    [ProtoContract]
    public enum SparkTrack
    {
        [ProtoEnum(Name = @"DEVELOPMENT")]
        Development = 0,
        [ProtoEnum(Name = @"CANARY")]
        Canary = 1,
        [ProtoEnum(Name = @"BETA")]
        Beta = 2,
        [ProtoEnum(Name = @"RELEASE")]
        Release = 3,
        [ProtoEnum(Name = @"NO_TRACK")]
        NoTrack = 99
    }
}
