/*
 * Protobuf-net platform families, with Any at 0. Later values rise 4, 8, 16, but OpenViewLinuxPro
 * is 5, so members are distinct numbers, not independent bit flags.
 */
using ProtoBuf;

namespace Tallelor.System
{
    [ProtoContract]
    public enum PlatformFamily
    {
        [ProtoEnum(Name = @"ANY")]
        Any = 0,
        [ProtoEnum(Name = @"WINDOWS_32")]
        Windows32 = 1,
        [ProtoEnum(Name = @"WINDOWS_64")]
        Windows64 = 2,
        [ProtoEnum(Name = @"OPEN_VIEW_LINUX")]
        OpenViewLinux = 4,
        [ProtoEnum(Name = @"OPEN_VIEW_LINUX_PRO")]
        OpenViewLinuxPro = 5,
        [ProtoEnum(Name = @"UBUNTU_64")]
        Ubuntu64 = 8,
        [ProtoEnum(Name = @"RASPBERRY_PI_OS_32")]
        RaspberryPiOS32 = 16
    };
}
