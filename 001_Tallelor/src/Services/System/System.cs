/*
 * Holds protobuf-net enums for USB mode, shutdown kind and ignition state. It also declares the
 * internal IServiceImplementation contract, through which hardware reads and settings, reboot and
 * shutdown are reached. Finally it gives the Linux RS-485 ioctl and open() constants. UsbMode and
 * IgnitionStates put Unknown at 0, so a default value reads as unknown rather than a real state.
 */
using System.Collections.Generic;
using Tallelor.Services.System.Platform;
using ProtoBuf;

namespace Tallelor.Services.System
{
    [ProtoContract]
    public enum UsbMode
    {
        [ProtoEnum(Name = @"UNKNOWN")]
        Unknown = 0,
        [ProtoEnum(Name = @"HOST")]
        Host = 1,
        [ProtoEnum(Name = @"DEVICE")]
        Device = 2
    }

    [ProtoContract]
    public enum ShutdownTypes
    {
        [ProtoEnum(Name = @"SHUTDOWN_SERVICES")]
        ShutdownServices = 0,
        [ProtoEnum(Name = @"SHUTDOWN_APPLICATION")]
        ShutdownApplication = 1,
        [ProtoEnum(Name = @"REBOOT")]
        Reboot = 2
    }

    [ProtoContract]
    public enum IgnitionStates
    {
        [ProtoEnum(Name = @"IGNITION_STATES_UNKNOWN")]
        Unknown = 0,
        [ProtoEnum(Name = @"IGNITION_STATES_ON")]
        On = 1,
        [ProtoEnum(Name = @"IGNITION_STATES_OFF")]
        Off = 2,
        [ProtoEnum(Name = @"IGNITION_STATES_ERROR")]
        Error = 3
    }

    internal interface IServiceImplementation
    {
        string GetHardwareSerialNumber();
        string GetHardwareModel();
        int GetBrightness();
        void SetBrightness(int percent);
        BuzzerConfig GetBuzzerConfig();
        void SetBuzzerConfig(BuzzerConfig buzzerConfig);
        UsbInfo GetUsbInfo();
        void SetUsbInfo(UsbInfo usbInfo);
        void SetRS485Config(SerialRS485 serial_rs485_config);
        void Reboot();
        VoltageValue GetVBat();
        IgnitionState GetIGNPin();
        UpdateTouchscreenReply UpdateTouchscreen(UpdateTouchscreen updateTouchscreen);
        double GetCPUTemp();
        void SetBootLogo(string logoPath);
        /// <summary>
        /// ShutdownApplication takes a plain numeric code, separate from the ShutdownTypes enum
        /// above.
        /// </summary>
        void ShutdownApplication(int shutDownCode);
        Dictionary<string, string> GetPlatformVersions();
    }
}

namespace Tallelor.Services.System.Platform
{
    /// <summary>
    /// Each flag is one bit to be ORed into a combined flags value. For example, ENABLED |
    /// RTS_ON_SEND gives 0x3. Bit 3 is not used by any flag here.
    /// </summary>
    internal static class SerialRS485Constants
    {
        // https://www.tldp.org/HOWTO/Serial-Programming-HOWTO/x1682.html
        // Flags
        public const uint SER_RS485_ENABLED = 1U << 0;
        public const uint SER_RS485_RTS_ON_SEND = 1U << 1;
        public const uint SER_RS485_RTS_AFTER_SEND = 1U << 2;
        public const uint SER_RS485_RX_DURING_TX = 1U << 4;
        public const uint SER_RS485_TERMINATE_BUS = 1U << 5;

        /// <summary>
        /// TIOCSRS485 is the Linux ioctl request that applies an RS-485 configuration to a serial
        /// port. O_RDWR and O_NONBLOCK are open() flags that combine as O_RDWR | O_NONBLOCK =
        /// 0x802.
        /// </summary>
        public const int TIOCSRS485 = 0x542F;
        public const int O_RDWR = 2;
        public const int O_NONBLOCK = 0x800;
    }
}
