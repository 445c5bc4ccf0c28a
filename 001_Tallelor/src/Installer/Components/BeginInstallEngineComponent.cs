/*
 * Prepares the device before the other components install. Any previous backup is deleted, the
 * current application folder is moved into the backup root, and the dependency and factory roots
 * are created if absent. Its package carries no files, only its own GUID as text, so cleanup has
 * nothing to remove.
 */
using System;
using System.IO;
using Tallelor.Installer.InstallEngine;
using Tallelor.Services;
using Tallelor.Utility;
using Tallelor.Services.Install;
using Tallelor.System;
using Tallelor.System.Hardware;

namespace Tallelor.Installer.Components
{
    class BeginInstallEngineComponent : InstallEngineComponent
    {
        public override bool IsRequiredComponent => true;

        public override Guid ComponentType => new("d0be7c9d-084b-40e9-9716-452053b751c1");

        public override string ComponentName => "Begin Install";

        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null)
        {
            // Data is the UTF-8 bytes of the GUID in its default 36-character form, giving 36
            // bytes. Setting ComponentType to this component's GUID lets the type check in Pack
            // pass.
            return new PackageComponent()
            {
                ComponentType = ComponentType,
                Data = new MemoryStream(global::System.Text.Encoding.UTF8.GetBytes(ComponentType.ToString())),
                Version = VersionUtility.GetAppVersionString()
            };
        }

        protected override void OnCleanup(string buildLocation, PackageComponent componentData, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null)
        {
        }

        protected override InstallResult OnInstallComponent(InstallContext context, PackageComponent item)
        {
            // Back up application root

            var backupPath = SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.BackupRoot);
            // The old backup must be deleted first, because Directory.Move throws when the
            // destination already exists. As a result, only one previous version is kept.
            if (Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, true);
                
                // Log is used here without a null check, so the install context passed to this
                // component needs a log.
                context.Log.Report(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information, 
                    LogMessage = $"Backup Path Deleted at {backupPath}"
                });
            }

            var appPath = SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.ApplicationRoot);
            // On a first install there is no application folder, so nothing is moved and the
            // backup root stays absent.
            if (Directory.Exists(appPath))
            {
                Directory.Move(appPath, backupPath);

                context.Log.Report(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information, 
                    LogMessage = $"Application Backed Up from {appPath}"
                });
            }

            var systemRoot = SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.DependencyRoot);
            // CreateDirectory also builds any missing parent folders, and roots that already exist
            // are left as they are.
            if (!Directory.Exists(systemRoot))
            {
                Directory.CreateDirectory(systemRoot);

                context.Log.Report(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information, 
                    LogMessage = $"System Root Created at {systemRoot}"
                });
            }

            var factoryRoot = SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.FactoryRoot);
            if (!Directory.Exists(factoryRoot))
            {
                Directory.CreateDirectory(factoryRoot);
                
                context.Log.Report(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information, 
                    LogMessage = $"Factory Root Created at {factoryRoot}"
                });
            }

            // Always returns Success; an IO failure above surfaces as an exception, not as a
            // result.
            return InstallResult.Success;
        }
    }
}
