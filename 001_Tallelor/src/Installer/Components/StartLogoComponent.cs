/*
 * Packages an optional boot logo image and installs it as a single file. The logo path comes from
 * the package information and is resolved against the folder of the package information file. A
 * missing setting or missing file leaves the component out of the package. On install the data is
 * written to the installer's boot logo path, and the result is success only if that file exists
 * afterwards.
 */
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.ServiceFramework;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using System;
using System.IO;

namespace Tallelor.Installer.Components
{
    internal class StartLogoComponent : InstallEngineComponent
    {
        public const string PackageName = "StartLogo";

        public static readonly Guid StartLogoComponentType = new Guid("34F8A5E2-3F2A-40D5-98E4-8122B58291BE");

        public override Guid ComponentType
        {
            get
            {
                return StartLogoComponentType;
            }
        }

        public override bool IsRequiredComponent => false;

        public override string ComponentName => PackageName;

        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
            if (info.StartupLogoPath == null) return null;

            // A relative path is resolved against the folder of the package information file, so
            // logo.png with the file in /pkg becomes /pkg/logo.png. An absolute path is kept as it
            // is.
            var logoPath = Path.GetFullPath(info.StartupLogoPath, Path.GetDirectoryName(info.GetPackageInfoPath()));
            if (!File.Exists(logoPath)) return null;

            return new PackageComponent()
            {
                ComponentType = StartLogoComponentType,
                Data = new MemoryStream(File.ReadAllBytes(logoPath)),
                Version = VersionUtility.GetAppVersionString()
            };
        }

        protected override void OnCleanup(string buildLocation, PackageComponent componentData, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
        }

        protected override InstallResult OnInstallComponent(InstallContext context, PackageComponent item)
        {
            try
            {
                string destinationPath = Tallelor.System.SystemInfo.HardwareInfo.TargetPathInfo.GetInstallerPath(InstallerPaths.BootLogoFileName);
                // FileMode.Create truncates any existing logo, so a shorter image leaves no
                // leftover bytes.
                using (FileStream fs = new FileStream(destinationPath, FileMode.Create))
                {
                    context.InstallEngine.ExtractPackage(ComponentType, fs, context.Progress);
                }

                // The check runs after the using block has closed the file.
                if (File.Exists(destinationPath))
                    context.Log?.Report(new InstallLogInfo() { LogMessageType = LogMessageType.Information, LogMessage = $"Installed Boot Logo at {destinationPath} {File.Exists(destinationPath)}" });
                else
                {
                    context.Log?.Report(new InstallLogInfo() { LogMessageType = LogMessageType.Information, LogMessage = $"Failed to Install Logo at " + destinationPath });
                    // A missing file after extraction is reported as UnknownError rather than as
                    // an exception.
                    return InstallResult.UnknownError;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged with its stack trace and mapped to
                // ExceptionThrownDuringInstall, so it is not thrown to the caller.
                context.Log?.Report(new InstallLogInfo() { LogMessageType = LogMessageType.Information, LogMessage = e.Message + e.StackTrace });
                return InstallResult.ExceptionThrownDuringInstall;
            }
            return InstallResult.Success;
        }
    }
}
