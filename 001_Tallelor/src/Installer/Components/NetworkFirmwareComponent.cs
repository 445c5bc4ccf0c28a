using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.System;
using System.IO.Compression;
using System.IO;
using System;
using Tallelor.System.Hardware;
using Tallelor.Services.Network;
using Tallelor.ServiceFramework;
using Tallelor.Utility;

namespace Tallelor.Installer.Components
{
    /// <summary>
    /// The firmware data is built per target platform at package time.
    /// </summary>
    internal class NetworkFirmwareComponent : InstallEngineComponent
    {
        public const string PackageName = "NetworkFirmware";

        public static readonly Guid NetworkFirmwareComponentType = new Guid("A76E50EA-0A8F-4341-A0A2-BA7BC76DE299");

        public override Guid ComponentType
        {
            get
            {
                return NetworkFirmwareComponentType;
            }
        }

        public override bool IsRequiredComponent => false;

        public override string ComponentName => PackageName;

        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
            // Hardware is looked up for the target platform named in the package information, not
            // for the machine doing the packaging.
            HardwareInfo hardwareInfo = HardwareInfo.GetHardwareInfo(info.PlatformFamily, info.PlatformQualifier);
            NetworkFirmwareBase firmware = GetPlatformFirmware(hardwareInfo);
            // No firmware for the platform, or no firmware data, returns null and leaves the
            // component out of the package.
            if (firmware == null) return null;

            var buffer = firmware.GetData(info.PlatformFamily);
            if (buffer == null) return null;

            return new PackageComponent()
            {
                ComponentType = NetworkFirmwareComponentType,
                Data = new MemoryStream(buffer),
                Version = VersionUtility.GetAppVersionString()
            };
        }

        /// <summary>
        /// The data is a MemoryStream with no temporary file, so there is nothing to remove.
        /// </summary>
        protected override void OnCleanup(string buildLocation, PackageComponent componentData, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
        }

        protected override InstallResult OnInstallComponent(InstallContext context, PackageComponent item)
        {
            try
            {
                // A folder named with a new GUID keeps each install's extraction separate.
                string tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempDirectory);
                using (FileStream fs = new FileStream(Path.Combine(tempDirectory, "firmware.zip"), FileMode.OpenOrCreate))
                {
                    context.InstallEngine.ExtractPackage(ComponentType, fs, context.Progress);
                }

                var packageContents = context.InstallEngine.PackageContents;

                HardwareInfo info = Tallelor.System.SystemInfo.HardwareInfo;
                // Firmware is chosen from the running device's hardware. If that gives null, the
                // call below throws and the catch block reports ExceptionThrownDuringInstall.
                NetworkFirmwareBase firmware = GetPlatformFirmware(info);
                firmware.InstallLocal(tempDirectory);

                context.Log?.Report(new InstallLogInfo() { LogMessageType = LogMessageType.Information, LogMessage = "Installed Network Firmware Successfully" });
            }
            catch (Exception e)
            {
                // The failure is logged with Information type, with the message and stack trace
                // joined.
                context.Log?.Report(new InstallLogInfo() { LogMessageType = LogMessageType.Information, LogMessage = e.Message + e.StackTrace });
                return InstallResult.ExceptionThrownDuringInstall;
            }
            return InstallResult.Success;
        }

        /// <summary>
        /// Only the first adapter is checked. An empty adapter list, or any module other than
        /// Esp32, yields null.
        /// </summary>
        public static NetworkFirmwareBase GetPlatformFirmware(HardwareInfo info)
        {
            if (info.NetworkInfo.AdapterInfoList.Count == 0) return null;

            var module = info.NetworkInfo.AdapterInfoList[0].Module;
            if (module == ModuleType.Esp32)
                return new ESPNetworkFirmware();
            return null;
        }
    }
}
