/*
 * Protocol-buffer request and reply bodies for the system service's echo, service statistics,
 * buzzer, USB, shutdown, RS-485, voltage, ignition, touchscreen and boot-logo messages;
 * SystemServiceMessages pairs them with message ids and SystemServiceClient builds or returns
 * them. Every class keeps unknown fields through IExtensible, and every string field defaults to
 * empty, so a blank string is omitted from the wire.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace Tallelor.Services.System {

    /// <summary>
    /// Used as both request and reply for the echo id; the client returns the reply's DataValue.
    /// </summary>
    [ProtoContract]
    public class EchoValue : IExtensible {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"data_value")]
        [global::System.ComponentModel.DefaultValue("")]
        public string DataValue { get; set; } = "";
    }

    [ProtoContract]
    public class ServiceInfo : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Get-only list created up front, so on read protobuf-net appends each repeated
        /// service_stats entry to it instead of assigning a new list.
        /// </summary>
        [ProtoMember(1, Name = @"service_stats")]
        public List<ServiceStats> ServiceStats { get; } = new List<ServiceStats>();
    }

    [ProtoContract]
    public class ServiceStats : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"service_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ServiceName { get; set; } = "";

        [ProtoMember(2, Name = @"service_address")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ServiceAddress { get; set; } = "";

        [ProtoMember(3, Name = @"receive_message_count")]
        public int ReceiveMessageCount { get; set; }

        [ProtoMember(4, Name = @"send_message_count")]
        public int SendMessageCount { get; set; }
    }

    [ProtoContract]
    public class BuzzerConfig : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Read and written as a whole: GetBuzzerConfig returns this type and SetBuzzerConfig sends
        /// it.
        /// </summary>
        [ProtoMember(1, Name = @"is_enabled")]
        public bool IsEnabled { get; set; }


        [ProtoMember(2, Name = @"frequency_in_hz")]
        public int FrequencyInHz { get; set; }

        [ProtoMember(3, Name = @"volume_pct")]
        public int VolumePct { get; set; }
    }

    [ProtoContract]
    public class UsbInfo : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"mode")]
        public UsbMode Mode { get; set; }

        /// <summary>
        /// Same get-and-set pattern: GetUsbInfo returns this type and SetUsbInfo sends it with an
        /// empty reply.
        /// </summary>
        [ProtoMember(2, Name = @"mount_point")]
        [global::System.ComponentModel.DefaultValue("")]
        public string MountPoint { get; set; } = "";
    }

    [ProtoContract]
    public class ShutdownInformation : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Filled by SystemServiceClient.RequestServiceShutdown, which defaults the type to
        /// ShutdownServices and the code to 0.
        /// </summary>
        [ProtoMember(1, Name = @"shutdown_type")]
        public ShutdownTypes ShutdownType { get; set; }

        [ProtoMember(2, Name = @"shutdown_code")]
        public int ShutdownCode { get; set; }
    }

    [ProtoContract]
    public class RS485ConfigNotification : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Carries the first three fields of SerialRS485; SetRS485Config copies the flags and both
        /// delays, and the five padding words are not sent.
        /// </summary>
        [ProtoMember(1, Name = @"flags")]
        public uint Flags { get; set; }

        [ProtoMember(2, Name = @"delay_rts_before_send")]
        public uint DelayRtsBeforeSend { get; set; }

        [ProtoMember(3, Name = @"delay_rts_after_send")]
        public uint DelayRtsAfterSend { get; set; }
    }

    [ProtoContract]
    public class VoltageValue : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// A double, so the reading can hold fractional millivolts; "= default" leaves it at 0.0.
        /// </summary>
        [ProtoMember(1, Name = @"milli_volts")]
        public double MilliVolts { get; set; } = default;

    }

    [ProtoContract]
    public class IgnitionState : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Shares tag 1 and its name with VoltageValue.MilliVolts, so a VoltageValue body parsed as
        /// IgnitionState fills MilliVolts and leaves State at zero.
        /// </summary>
        [ProtoMember(1, Name = @"milli_volts")]
        public double MilliVolts { get; set; } = default;

        [ProtoMember(2, Name = @"state")]
        public IgnitionStates State { get; set; }
    }

    [ProtoContract]
    public class UpdateTouchscreen : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// SystemServiceClient.UpdateTouchscreen passes "" for any name the caller omits, and with
        /// this DefaultValue such a name is not written.
        /// </summary>
        [ProtoMember(1, Name = @"firmware_file_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string FirmwareFileName { get; set; } = "";

        [ProtoMember(2, Name = @"configuration_file_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ConfigurationFileName { get; set; } = "";
    }

    [ProtoContract]
    public class BootLogoInfo : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Sent by SetBootLogo; the reply to this request is an EmptyNotification.
        /// </summary>
        [ProtoMember(1, Name = @"path")]
        [global::System.ComponentModel.DefaultValue("")]
        public string Path { get; set; } = "";
    }
}
