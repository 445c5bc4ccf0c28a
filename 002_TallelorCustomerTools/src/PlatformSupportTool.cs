/*
 * Represents one platform support archive from a release, stored in a folder of its own named
 * after the archive. The display name comes from the file name, and which profiles list the
 * package depends on the operating system and the name's prefix. Downloading clears that folder
 * first, removal deletes the whole folder, and installing does nothing.
 */
using Tallelor.CustomerTools.ViewModel;
using Tallelor.Spark;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.System;
using System.IO;
using System.IO.Compression;
using System.Reflection.Metadata;

namespace Tallelor.CustomerTools
{
    internal class PlatformSupportTool : SparkToolBase
    {        
        public PlatformSupportTool(ReleaseDTO release, ReleaseFileDTO item) : base(release, true)
        {
            PackageType = "PlatformSupport";
            CanInstall = false;
            // For example, iMX8_Dev.Kit.zip becomes "iMX8 Dev Kit", so the Description below reads
            // "Development Package for iMX8".
            Name = item.Path.Replace(".zip","").Replace(".", " ").Replace("_", " ");
            Version = release.ContainerVersion;
            Description = "Development Package for " + Name.Substring(0, Name.IndexOf(" "));

            // On Unix, packages for other platforms get the None profile; elsewhere, iMX6 and
            // QRB5165 packages appear under C#, and the rest under WSL and C++.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                if (Name.StartsWith("iMX6") || Name.StartsWith("iMX8") || Name.StartsWith(SystemInfo.CurrentPlatform.ToString()))
                    IncludedProfiles = "WSL,C++";
                else
                    IncludedProfiles = "None";
            }
            else
            {
                if (Name.StartsWith("iMX6") || Name.StartsWith("QRB5165"))
                    IncludedProfiles = "C#";
                else
                    IncludedProfiles = "WSL,C++";
            }

            // Nesting the archive in a folder named after it lets download and removal delete that
            // folder without touching other packages; for example, X.zip is stored at
            // PlatformSupport/X/X.zip.
            LocalPath = Path.Combine(CustomerToolPaths.GetToolPath("PlatformSupport"), Path.GetFileNameWithoutExtension(item.Path), item.Path);
        }

        protected override async Task ExecuteDownload(IToolViewModel toolVM, CancellationToken cancellationToken)
        {
            // Clears the archive's own folder before downloading, so nothing from an earlier
            // version remains.
            string? downloadDirectory = Path.GetDirectoryName(LocalPath); 
            if (Directory.Exists(downloadDirectory))
                Directory.Delete(downloadDirectory, true);
            await ExecuteDownloadInternal(toolVM, LocalPath, cancellationToken);
        }

        protected override void OnRemove(string path)
        {
            // Deletes the archive's parent folder rather than just the file, so anything else
            // stored beside it is removed as well.
            path = Path.GetDirectoryName(path);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        public override async Task InstallTool(IToolViewModel toolVM)
        {
            await Task.Run(() =>
            {       
            });
        }
    }
}
