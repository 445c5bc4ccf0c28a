/*
 * Shared install contracts: a callback interface through which an installer reports progress, log
 * lines and completion, plus protobuf enums for install results and log message severity.
 */
using ProtoBuf;

namespace Tallelor.Services.Install
{
    public interface IInstallerUI
    {
        void InstallProgress(InstallProgressInfo info);
        void Log(InstallLogInfo info);
        void InstallComplete(InstallCompleteInfo info);
    }

    [ProtoContract]
    public enum InstallResult
    {
        [ProtoEnum(Name = "SUCCESS")]
        Success = 0,
        [ProtoEnum(Name = "UNKNOWN_ERROR")]
        UnknownError = 1,
        [ProtoEnum(Name = "PREVIOUS_INSTALL_IN_PROGRESS")]
        PreviousInstallInProgress = 2,
        [ProtoEnum(Name = "EXCEPTION_THROWN_DURING_INSTALL")]
        ExceptionThrownDuringInstall = 3,
        /// <summary>
        /// Result codes fall in three groups with gaps between them: 0 to 3, 301 to 309 and 402 to
        /// 404. These numbers are the encoded protobuf values, so they must stay fixed even where
        /// unused numbers lie between them.
        /// </summary>
        [ProtoEnum(Name = "INVALID_FILE")]
        InvalidFile = 301,
        [ProtoEnum(Name = "PART_NUMBER_MATCH_FAILED")]
        PartNumberMatchFailed = 303,
        [ProtoEnum(Name = "INVALID_COMPONENT_FILE")]
        InvalidComponentFile = 304,
        [ProtoEnum(Name = "INVALID_COMPONENT_TYPE")]
        InvalidComponentType = 307,
        [ProtoEnum(Name = "PASS_KEY_INCORRECT")]
        PassKeyIncorrect = 309,
        [ProtoEnum(Name = "UNKNOWN_HARDWARE_FAMILY")]
        UnknownHardwareFamily = 402,
        [ProtoEnum(Name = "MISSING_PART_NUMBER")]
        MissingPartNumber = 403,
        [ProtoEnum(Name = "MISSING_SERIAL_NUMBER")]
        MissingSerialNumber = 404
    }

    [ProtoContract]
    public enum LogMessageType
    {
        [ProtoEnum(Name = "ERROR")]
        Error = 0,
        [ProtoEnum(Name = "WARNING")]
        Warning = 1,
        [ProtoEnum(Name = "INFORMATION")]
        Information = 2
    }
}
