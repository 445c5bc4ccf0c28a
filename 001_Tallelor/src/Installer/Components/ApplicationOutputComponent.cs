/*
 * Installs the main application files and, on Linux, switches the device from the installer to the
 * application at boot. At pack time, the base file-system packing runs first. The application type
 * and exec command from the package information are then stored as attributes on the packed
 * component. At install time, the base class copies the files, and those two attributes are read
 * back to fill in the start script. The Linux steps run in a fixed order: write two systemd unit
 * files, reload systemd, write the start script and make it executable, disable the installer
 * service, then enable the application service.
 */
using System;
using System.IO;
using Tallelor.Services;
using Tallelor.Services.Install;
using Tallelor.Services.Network;
using Tallelor.Services.Network.Platform;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Installer.InstallEngine;

namespace Tallelor.Installer.Components
{
    /// <summary>
    /// Important: This is the installable component for the Tallelor Application.
    /// </summary>
    internal class ApplicationOutputComponent : FileSystemComponentBase
    {

        /// <summary>
        /// Fixed GUID that identifies this component. A new Guid is built on each read, but Guids
        /// compare by value, so type checks against packed components still match.
        /// </summary>
        public override Guid ComponentType => new("333c0904-f3d6-4381-b9e4-b230a21cb464");
        public override bool IsRequiredComponent => true;
        public override bool FilterPlatformFolder => false;

        public override string ComponentName => "Application";

        /// <summary>
        /// These keys are shared by packing and install: OnCreatePackageStream writes them and
        /// OnInstallComponent reads them back. Renaming a key on one side breaks reading of
        /// packages built with the other.
        /// </summary>
        private const string ApplicationTypeKeyAttribute = "applicationType";
        private const string ExecCommandKeyAttribute = "execCommand";



        /// <summary>
        /// Files go under the application root, the same folder BeginInstallEngineComponent moves
        /// into the backup root before install.
        /// </summary>
        protected override string GetTargetPath()
        {
            return SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.ApplicationRoot);
        }


        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null)
        {
            // Create the output for this platform.

            // For whatever reason we are overriding the filter platform to false.


            var retVal = base.OnCreatePackageStream(buildLocation, info, progress);
            
            // This is a special package case where we need to package some additional items
            // in the data stream 
            
            if (retVal != null)
            {
                // Attributes are added only when the base produced a component. ApplicationType is
                // stored as its enum text so the install side can turn it back into the enum with
                // Enum.Parse.
                retVal.Attributes.Add(ApplicationTypeKeyAttribute, info.ApplicationType.ToString());
                retVal.Attributes.Add(ExecCommandKeyAttribute, info.ExecCommand);
            }


            return retVal;
        }


        
        protected override InstallResult OnInstallComponent(InstallEngine.InstallContext context, PackageComponent item)
        {
            // The base install copies the files first. Its result is what this method returns,
            // because the Linux steps below only log failures and never change it.
            var retVal = base.OnInstallComponent(context, item);

            // On other operating systems, nothing runs beyond the base install.
            if (OperatingSystem.IsLinux())
            {
                var targetContent = Properties.Resources.tallelor_early;

                var targetPath =
                    LinuxPathInfo.CreateSystemManagerPath("system/tallelor-early.target");
                
                // WriteAllText overwrites any existing file, so a reinstall replaces the previous
                // target definition.
                File.WriteAllText(targetPath, targetContent);
                context.Log?.Report(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information, 
                    LogMessage = $"Installed target file for {targetPath}"
                });

                
                var serviceContent = Properties.Resources.Tallelor_Application;

                var servicePath =
                    LinuxPathInfo.CreateSystemManagerPath("system/Tallelor.Application.service");

                File.WriteAllText(servicePath, serviceContent);

                context.Log?.Report(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information, 
                    LogMessage = $"Installed unit file for {servicePath}"
                });
                
                
                // Reloading after both unit files are written lets systemd see the new target and
                // service before the enable call below. A nonzero exit is only logged, and
                // installation carries on.
                var pe = global::System.Diagnostics.Process.Start("systemctl", "daemon-reload");
                pe.WaitForExit();
                if (pe.ExitCode != 0)
                {
                    context.Log?.Report(new InstallLogInfo()
                    {
                        LogMessageType = LogMessageType.Information, 
                        LogMessage = $"Failed to reload systemd for {servicePath}"
                    });
                }
                
                
                // Both values come from the attributes stored at pack time. Enum.Parse throws if
                // the stored text is not an ApplicationType name or number.
                var appType = Enum.Parse<ApplicationType>(item.Attributes[ApplicationTypeKeyAttribute]);
                var execCommand = item.Attributes[ExecCommandKeyAttribute];
                var applicationFolder =SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.ApplicationRoot);
                var dependencyFolder =SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths(RootPaths.DependencyRoot);

                var startFileContent = Properties.Resources.Tallelor_Application_Start;
                
                // Replace swaps every occurrence of each placeholder, so an exec command of "app
                // --run" turns each "${ExecCommand}" into "app --run". ExecCommand is substituted
                // first, so any ${DependencyRoot} or ${ApplicationFolder} inside the command text
                // is expanded as well.
                startFileContent = startFileContent.Replace("${ExecCommand}", execCommand);
                startFileContent = startFileContent.Replace("${DependencyRoot}", dependencyFolder);
                startFileContent = startFileContent.Replace("${ApplicationFolder}", applicationFolder);

                
                context.Log?.Report(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information, 
                    LogMessage = $"Replaced start script with ExecCommand {execCommand}"
                });
                
                // The start script is placed at the factory root, which
                // BeginInstallEngineComponent creates if it is missing, not in the application
                // folder.
                var startScriptPath = SystemInfo.HardwareInfo.FactoryInfo.RootPath + "/start.sh";
                File.WriteAllText(startScriptPath, startFileContent);
                var unix = new Mono.Unix.UnixFileInfo(startScriptPath);
                // The |= keeps every existing permission bit and only adds owner execute, so the
                // read and write bits from file creation remain.
                unix.FileAccessPermissions |= Mono.Unix.FileAccessPermissions.UserExecute; // should add execute permissions to the owner of the file
                
                context.Log?.Report(new InstallLogInfo()
                {
                    LogMessageType = LogMessageType.Information, 
                    LogMessage = $"Installed application start script for {startScriptPath}"
                });
                
                pe.Dispose();
                // The installer service is disabled before the application service is enabled.
                // Each step logs a nonzero exit and continues, so one failing does not stop the
                // other from being attempted.
                pe = global::System.Diagnostics.Process.Start("systemctl", "disable Tallelor.Installer.service");
                pe.WaitForExit();
                if (pe.ExitCode != 0)
                {
                    context.Log?.Report(new InstallLogInfo()
                    {
                        LogMessageType = LogMessageType.Information, 
                        LogMessage = "Failed to disable Tallelor.Installer.service"
                    });
                }
                pe.Dispose();
                pe = global::System.Diagnostics.Process.Start("systemctl", "enable Tallelor.Application.service");
                pe.WaitForExit();
                if (pe.ExitCode != 0)
                {
                    context.Log?.Report(new InstallLogInfo()
                    {
                        LogMessageType = LogMessageType.Information, 
                        LogMessage = "Failed to enable Tallelor.Application.service"
                    });
                }
                pe.Dispose();
            }

            return retVal;
        }
    }
}
