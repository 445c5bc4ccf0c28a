/*
 * Treats one release as a set of demo archives downloaded into a shared Demos folder.
 * ExecuteDownload empties that folder, fetches each listed content item into it through the base
 * download routine, and then writes the release version to a marker file. GetIsDownloaded compares
 * that marker with Version. Installing does nothing.
 */
using Tallelor.CustomerTools.ViewModel;
using Tallelor.Spark;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Utility;
using System.IO;
using System.IO.Compression;

namespace Tallelor.CustomerTools
{
    internal class PlatformDemoTool : SparkToolBase
    {
        private const string Folder = "Demos";
        private ReleaseDTO release;

        /// <summary>
        /// Every instance resolves to the same Demos folder, so downloading one release deletes the
        /// demos of any other.
        /// </summary>
        public static string GetDemoPath()
        {
            return CustomerToolPaths.GetToolPath(Folder);
        }

        public PlatformDemoTool(ReleaseDTO release) : base(release, false)
        {
            this.release = release;
            this.PackageType = "Demo Project";
            CanInstall = false;
            Description = release.ChannelName;
            Name = release.ChannelName;
            Version = release.ContainerVersion;
            IncludedProfiles = Name.Contains("All") ? "WSL" : "C#";
            LocalPath = GetDemoPath();
        }

        protected override async Task ExecuteDownload(IToolViewModel toolVM, CancellationToken cancellationToken)
        {
            // Deletes the whole folder first, so files from an earlier release don't remain beside
            // the new ones.
            if (Directory.Exists(LocalPath))
                Directory.Delete(LocalPath, true);
            toolVM.PercentStatus = "Downloading Demos...";
            foreach(var item in release.Contents)
            {
                // The status shows each item's path with .zip removed, for example "Downloading
                // Sample.zip..." becomes "Downloading Sample...".
                toolVM.PercentStatus = "Downloading " + item.Path.Replace(".zip","") + "...";
                await ExecuteDownloadInternal(toolVM, Path.Combine(LocalPath, item.Path), cancellationToken);
            }
            // Written only after the loop finishes, so the marker appears once every item has been
            // fetched.
            File.WriteAllText(GetVersionFilePath(), Version);
        }

        protected override string GetVersionFilePath()
        {            
            return Path.Combine(LocalPath, "Demos.customertools.version");
        }

        /// <summary>
        /// Only the marker is checked; no separate directory test is needed because the marker
        /// lives inside LocalPath.
        /// </summary>
        protected override bool GetIsDownloaded()
        {
            var exists = File.Exists(GetVersionFilePath());
            if (exists)
            {
                string version = File.ReadAllText(GetVersionFilePath());                
                return version == Version;
            }
            else
                return exists;
        }

        public override async Task InstallTool(IToolViewModel toolVM)
        {
            await Task.Run(() =>
            {                         
            });
        }
    }
}
