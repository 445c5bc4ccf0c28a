/*
 * Base view model for a downloadable tool. It holds the tool's display settings and the download,
 * removal, install and launch hooks that subclasses override. The default download fetches each
 * Resource into LocalPath and then writes Version to a marker file beside it. IsDownloaded is
 * recomputed on every read by comparing that marker with Version. DownloadTool and RemoveTool
 * raise an IsDownloaded change notification after their hook runs so that bindings refresh.
 */
using Tallelor.Spark;
using Tallelor.System;
using Tallelor.Utility;
using System.IO.Compression;

namespace Tallelor.CustomerTools
{
    internal class TorviNixToolBase : ViewModelBase
    {
        public string LocalPath { get; set; }
        public string InstallText { get; set; }
        public string Name { get; set; }

        public string PackageType { get; set; }
        public string Description { get; set; }

        public string IncludedProfiles { get; set; } = "All";

        public PlatformFamily DevelopmentPlatform { get; set; }

        public string BaseClass { get; set; }
        public bool CanLaunch { get; set; }
        public bool CanInstall { get; set; }

        public string SparkChannelName { get; set; }
        public string SparkChannelFilter { get; set; }
        /// <summary>
        /// Virtual so a subclass can supply a version it looks up itself; the marker comparison
        /// uses whatever this returns.
        /// </summary>
        public virtual string? Version { get; set; }
        public List<Resource> Resources { get; set; }

        /// <summary>
        /// Assignments are ignored; the value is recomputed through GetIsDownloaded on each read.
        /// </summary>
        public bool IsDownloaded
        {
            get { return GetIsDownloaded(); }
            set { }
        }

        private bool downloadInGroup = false;

        public bool DownloadInGroup
        {
            get { return downloadInGroup; }
            set { downloadInGroup = value; }
        }


        /// <summary>
        /// For example, Description "SDK" with Version "1.2 " gives "SDK (1.2)", and a null Version
        /// gives "SDK ()".
        /// </summary>
        public string NameDescription { get { return Description + " (" + Version?.TrimEnd() + ")"; } set { } }

        public async Task DownloadTool(IToolViewModel toolVM, CancellationToken token)
        {
            await ExecuteDownload(toolVM, token);
            OnPropertyChanged("IsDownloaded");
        }

        protected virtual bool GetIsDownloaded()
        {
            // Requires both the LocalPath directory and the marker file; a version that changed
            // since the download makes the tool read as not downloaded.
            if (Directory.Exists(LocalPath) && File.Exists(GetVersionFilePath()))
            {
                string version = File.ReadAllText(GetVersionFilePath());
                return version == Version;
            }
            else
                return false;
        }

        protected virtual async Task ExecuteDownload(IToolViewModel toolVM, CancellationToken token)
        {
            foreach (var item in Resources)
            {
                // Saves each file under the text after the last slash of its download path, so
                // ".../files/tool.zip" becomes tool.zip; a path without a slash is used whole,
                // because LastIndexOf returns -1.
                var filePath = Path.Combine(LocalPath, item.DownloadPath.Substring(item.DownloadPath.LastIndexOf("/") + 1));
                DownloadUtility download = new DownloadUtility(item.DownloadPath, filePath);
                download.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                {
                    toolVM.DownloadPercent = (int)progressPercentage!;
                };
                await download.StartDownload(token);
            }
            // The marker is written only after every resource has finished downloading.
            File.WriteAllText(GetVersionFilePath(), Version);
        }

        protected virtual string GetVersionFilePath()
        {
            // The marker sits beside LocalPath, not inside it: /tools/Qt gives
            // /tools/Qt.customertools.version. The default OnRemove therefore leaves the marker in
            // place, but GetIsDownloaded also requires the directory, so the tool still reads as
            // removed.
            return LocalPath + ".customertools.version";
        }

        public void RemoveTool(IToolViewModel toolVM)
        {
            OnRemove(LocalPath);
            OnPropertyChanged("IsDownloaded");
        }

        /// <summary>
        /// Treats the path as either a directory or a file and deletes whichever exists.
        /// </summary>
        protected virtual void OnRemove(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Subclasses supply the work; the default returns null rather than a completed Task.
        /// </summary>
        public virtual Task InstallTool(IToolViewModel toolVM) { return null; }

        public virtual Task LaunchTool(IToolViewModel toolVM) { return null; }

        /// <summary>
        /// Only raises the notification; bindings then read IsDownloaded again, which checks the
        /// disk afresh.
        /// </summary>
        internal void CheckDownload()
        {
            OnPropertyChanged("IsDownloaded");
        }
    }
}
