/*
 * Defines the protobuf-net contracts that the install client and install service exchange: an enum
 * of message ids, plus the request and notification payloads that travel under those ids. Each
 * class implements IExtensible by keeping a private extension object, so fields that a peer sends
 * but this contract does not declare are kept rather than lost. The string members start as empty
 * strings and are marked DefaultValue(""), so protobuf-net treats an empty string as the default
 * value and does not write it.
 */
using ProtoBuf;
using System.ComponentModel;

namespace Tallelor.Services.Install
{
    [ProtoContract]
    public class InstallMessageTypes : IExtensible
    {
        /// <summary>
        /// Holds unknown wire fields; Extensible.GetExtensionObject creates it only when
        /// createIfMissing is true.
        /// </summary>
        private IExtension extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        /// <summary>
        /// The client converts the integer TransportId of an incoming header into these values, so
        /// the numbers, not the names, must match between peers.
        /// </summary>
        [ProtoContract]
        public enum Ids
        {
            [ProtoEnum(Name = "NONE")]
            None = 0,
            [ProtoEnum(Name = "INSTALL_PACKAGE")]
            InstallPackage = 1,
            [ProtoEnum(Name = "INSTALL_PROGRESS")]
            InstallProgress = 2,
            /// <summary>
            /// InstallLog is 4, not 3; renumbering any member changes which incoming messages the
            /// client recognises.
            /// </summary>
            [ProtoEnum(Name = "INSTALL_LOG")]
            InstallLog = 4,
        }
    }

    [ProtoContract]
    public class InstallPackageRequest : IExtensible
    {
        private IExtension extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        /// <summary>
        /// The client puts the local package file path here, exactly as its caller passed it.
        /// </summary>
        [ProtoMember(1, Name = "install_package_path")]
        [DefaultValue("")]
        public string InstallPackagePath { get; set; } = string.Empty;

        /// <summary>
        /// Carries the passCode given to StartServiceAndInstall.
        /// </summary>
        [ProtoMember(2, Name = "install_pass_key")]
        [DefaultValue("")]
        public string InstallPassKey { get; set; } = string.Empty;
    }

    [ProtoContract]
    public class PackageProgressInfo : IExtensible
    {
        private IExtension extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        /// <summary>
        /// Only field number 2 is declared, so a field 1 sent by a peer ends up in extensionData.
        /// </summary>
        [ProtoMember(2, Name = "message")]
        [DefaultValue("")]
        public string Message { get; set; } = string.Empty;
    }

    [ProtoContract]
    public class PackageCompleteInfo : IExtensible
    {
        private IExtension extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        [ProtoMember(2, Name = "message")]
        [DefaultValue("")]
        public string Message { get; set; } = string.Empty;
    }

    [ProtoContract]
    public class InstallProgressInfo : IExtensible
    {
        private IExtension extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        /// <summary>
        /// No range is enforced here; the value is passed to the UI as received.
        /// </summary>
        [ProtoMember(1, Name = "percent_complete")]
        public int PercentComplete { get; set; }

        [ProtoMember(2, Name = "message")]
        [DefaultValue("")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// This flag travels with the percentage; the receiving IInstallerUI decides what it does
        /// with it.
        /// </summary>
        [ProtoMember(3, Name = "update_percent_only")]
        public bool UpdatePercentOnly { get; set; }
    }

    [ProtoContract]
    public class InstallCompleteInfo : IExtensible
    {
        private IExtension extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        /// <summary>
        /// When the service replies in time, the client returns this value from
        /// StartServiceAndInstall. If the field is absent from the message, the enum's zero value
        /// is used.
        /// </summary>
        [ProtoMember(1, Name = "result")]
        public InstallResult Result { get; set; }

        [ProtoMember(2, Name = "message")]
        [DefaultValue("")]
        public string Message { get; set; } = string.Empty;
    }

    [ProtoContract]
    public class InstallLogInfo : IExtensible
    {
        private IExtension extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionData, createIfMissing);

        /// <summary>
        /// The client sets Information for standard output lines and Error for error-stream lines
        /// from the out-of-process installer.
        /// </summary>
        [ProtoMember(1, Name = "log_message_type")]
        public LogMessageType LogMessageType { get; set; }

        [ProtoMember(2, Name = "log_message")]
        [DefaultValue("")]
        public string LogMessage { get; set; } = string.Empty;
    }
}
