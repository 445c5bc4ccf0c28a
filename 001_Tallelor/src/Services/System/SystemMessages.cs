/*
 * Defines the protobuf-net message contracts used by the system service: a hardware information
 * reply, a touchscreen update reply, and a display brightness message. Each class keeps an
 * extension slot, so protobuf-net can hold fields it reads but does not recognise. String fields
 * start as "" and carry a matching DefaultValue, so an empty string counts as the default value.
 * Version details travel in a string-to-string map under field 100, keyed by the constants
 * declared beside each map.
 */
using ProtoBuf;
using System.Collections.Generic;
using Tallelor.System;
using System.ComponentModel;

namespace Tallelor.Services.System
{
    [ProtoContract]
    public class GetHardwareInformationReply : IExtensible
    {
        /// <summary>
        /// Backing slot for unrecognised wire fields, handed to protobuf-net through
        /// GetExtensionObject; it is created only when createIfMissing asks for it.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "platform_family")]
        public PlatformFamily PlatformFamily {  get; set; }
        /// <summary>
        /// The DefaultValue("") attribute matches the initializer, so protobuf-net treats an empty
        /// qualifier as the default value.
        /// </summary>
        [ProtoMember(2, Name = "platform_qualifier"), DefaultValue("")]
        public string PlatformQualifier { get; set; } = "";
        [ProtoMember(3, Name = "part_number"),DefaultValue("")]
        public string PartNumber { get; set; } = "";
        [ProtoMember(4, Name = "serial_number"), DefaultValue("")]
        public string SerialNumber { get; set; } = "";
        [ProtoMember(5, Name = "is_installer")]
        public bool IsInstaller { get; set; }
        [ProtoMember(6, Name = "application_name"), DefaultValue("")]
        public string ApplicationName { get; set; } = "";
        [ProtoMember(7, Name = "device_key"), DefaultValue("")]
        public string DeviceKey { get; set; } = "";
        [ProtoMember(8, Name = "device_id"), DefaultValue("")]
        public string DeviceId { get; set; } = "";
        [ProtoMember(9, Name = "cpu_temp_in_c")]
        public double CpuTempInC { get; set; }
        /// <summary>
        /// ProtoMap encodes this as a protobuf map of string to string. The property is
        /// getter-only, so callers add entries to it rather than replacing the dictionary.
        /// </summary>
        [ProtoMember(100,Name="version_info"), ProtoMap]
        public Dictionary<string,string> VersionInfoes { get; } = new();
        /// <summary>
        /// Keys for VersionInfoes. Because of nameof, each key equals its constant's name; for
        /// example, ApplicationVersion is the text "ApplicationVersion", which matches the literal
        /// keys that SystemService writes.
        /// </summary>
        public const string ApplicationVersion = nameof(ApplicationVersion);
        public const string SDKVersion = nameof(SDKVersion);
        public const string InstallerVersion = nameof(InstallerVersion);
        public const string BSPVersion = nameof(BSPVersion);
        /// <summary>
        /// The touch keys have the same text as UpdateTouchscreenReply's constants, so touch
        /// entries can be read with either set of keys.
        /// </summary>
        public const string TouchProductID = "TouchProductID";
        public const string TouchVendorID = "TouchVendorID";
        public const string TouchConfigCRC = "TouchConfigCRC";
        public const string TouchHardwareVersion = "TouchHardwareVersion";
        public const string TouchFirmwareVersion = "TouchFirmwareVersion";

    }

    /// <summary>
    /// UpdateTouchscreenReply - Message reply with information relevant for the touchscreen firmware update process.
    /// </summary>
    [ProtoContract]
    public class UpdateTouchscreenReply : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "reply_status")]
        public MessageReplyStatus ReplyStatus { get; set; }
        [ProtoMember(2, Name = "reply_reason"), DefaultValue("")]
        public string ReplyReason { get; set; } = "";
        [ProtoMember(100, Name = "version_info"), ProtoMap]
        public Dictionary<string, string> VersionInfoes { get; } = new();
        /// <summary>
        /// Same strings as the Touch* constants in GetHardwareInformationReply, so touch version
        /// entries share one key set across both replies.
        /// </summary>
        public const string ProductID = "TouchProductID";
        public const string VendorID = "TouchVendorID";
        public const string ConfigCRC = "TouchConfigCRC";
        public const string HardwareVersion = "TouchHardwareVersion";
        public const string FirmwareVersion = "TouchFirmwareVersion";
    }

    /// <summary>
    /// BrightnessInfo - Message with display brightness information
    /// </summary>
    [ProtoContract]
    public class BrightnessInfo : IExtensible
    {
        private IExtension __pbn__extensionData;
        /// <summary>
        /// Nullable backing store, so the message can tell an unset persist flag apart from an
        /// explicit false.
        /// </summary>
        private bool? __pbn__Persist;

        public BrightnessInfo()
        {
            // Objects built through this constructor start with Persist set to true, so a message
            // or settings object that never sets field 2 asks for the value to be saved.
            Persist = true;
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name="percentage")]
        public int Percentage {  get; set; }
        [ProtoMember(2, Name ="persist")]
        public bool Persist
        {
            // Reads false only when the value is false or has been cleared by ResetPersist.
            get => __pbn__Persist.GetValueOrDefault();
            set => __pbn__Persist = value;
        }
        /// <summary>
        /// protobuf-net calls this to decide whether to write field 2. It is true after any
        /// assignment, including the constructor's, so the flag is written unless ResetPersist has
        /// cleared it.
        /// </summary>
        public bool ShouldSerializePersist() => __pbn__Persist.HasValue;
        public void ResetPersist() => __pbn__Persist = null;
    }
}
