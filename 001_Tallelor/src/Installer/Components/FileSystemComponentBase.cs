/*
 * Packages a build folder as a zip and, on install, unpacks it into a target folder. Package
 * creation zips the folder from GetPackagingPath into a temporary file, adding AppVersion.txt when
 * a version is given, and returns an open stream on that file. OnCleanup then closes the stream
 * and deletes the file, so cleanup has to follow creation on the same instance. Install extracts
 * this component's data to a temporary zip, clears the target folder and unzips into it.
 */
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tallelor.Installer.Components
{
    internal abstract class FileSystemComponentBase : InstallEngineComponent
    {
        const string tempFileExtension = ".bin.temp";
        /// <summary>
        /// Holds the path of the temporary zip from package creation so that OnCleanup can delete
        /// it.
        /// </summary>
        string fileNameToCleanUp = null;
        public virtual bool FilterPlatformFolder { get; } = true;
        public virtual bool FilterProjectTypeFolder { get; } = true;

        protected abstract string GetTargetPath();

        protected virtual string GetPackagingPath(string buildLocation, PackageInformation info)
        {
            return buildLocation;
        }

        protected override PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
            string packagingPath = GetPackagingPath(buildLocation, info);
            // A missing folder returns null, which leaves the component out of the package.
            if (Directory.Exists(packagingPath))
            {
                fileNameToCleanUp = Path.GetTempFileName();

                var namedContent = new Dictionary<string, byte[]>();
                if(info.ApplicationVersion != null)
                    namedContent["AppVersion.txt"] = Encoding.UTF8.GetBytes(info.ApplicationVersion);

                PackagingUtility.CreateZipPackage(packagingPath, fileNameToCleanUp, info.PlatformFamily, null, namedContent);
                return new PackageComponent()
                {
                    ComponentType = ComponentType,
                    Data = new FileStream(fileNameToCleanUp, FileMode.Open),
                    Version = VersionUtility.GetAppVersionString()
                };
            }
            else
                return null;
        }

        protected override void OnCleanup(string buildLocation, PackageComponent componentData, PackageInformation info, IProgress<PackageProgressInfo> progress = null)
        {
            // The empty using statement disposes the data stream, which closes the file so that
            // the delete below can succeed.
            using (componentData.Data) ;
            if (fileNameToCleanUp != null)
                File.Delete(fileNameToCleanUp);
        }

        protected override InstallResult OnInstallComponent(InstallContext context, PackageComponent item)
        {
            context.Log?.Report(new InstallLogInfo() { LogMessage = $"Component '{ComponentName}' Began Extraction", LogMessageType = LogMessageType.Information });
            string outputDirectory = GetTargetPath();
            // An empty or null target means there is nothing to extract, and install succeeds
            // without touching the disk.
            if (string.IsNullOrEmpty(outputDirectory))
            {
                context.Log?.Report(new InstallLogInfo() { LogMessage = $"Component '{ComponentName}' Contained No Data to Install", LogMessageType = LogMessageType.Information });
                return InstallResult.Success;
            }
            if (Directory.Exists(outputDirectory))
            {
                // The existing target is deleted and recreated so that no files from an earlier
                // install remain. A target that does not exist is not created here.
                Directory.Delete(outputDirectory, true);
                Directory.CreateDirectory(outputDirectory);
                context.Log?.Report(new InstallLogInfo() { LogMessage = $"Output Directory Cleared " + outputDirectory, LogMessageType = LogMessageType.Information });
            }

            string tempPath = Tallelor.System.SystemInfo.HardwareInfo.TargetPathInfo.GetTempFileName() + ".zip";
            // The using block closes the temporary zip before PackagingUtility reads it.
            using (FileStream fs = new FileStream(tempPath, FileMode.OpenOrCreate))
            {
                context.InstallEngine.ExtractPackage(ComponentType, fs, context.Progress);
            }

            PackagingUtility.ExtractPackage(tempPath, outputDirectory, context.Progress, context.Log);

            File.Delete(tempPath);
            context.Log?.Report(new InstallLogInfo() { LogMessage = $"Component '{ComponentName}' Completed Extraction", LogMessageType = LogMessageType.Information });

            return InstallResult.Success;
        }
    }
}
