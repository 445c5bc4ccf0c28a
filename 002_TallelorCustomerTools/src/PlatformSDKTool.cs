/*
 * Downloads a release's C++ toolchain archive and, on Linux, installs it by running an install
 * script found inside the archive. InstallTool extracts the archive to TempExtract beside the
 * download and picks the first .sh path containing "install" and the first containing "toolchain".
 * It runs the installer with sudo in a window and waits for it, and the continuation then deletes
 * the extraction folder. On other systems it shows an error dialog instead.
 */
using Tallelor.CustomerTools.ViewModel;
using Tallelor.Spark;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Utility;
using System.IO;
using System.IO.Compression;
using System.Reflection.Emit;

namespace Tallelor.CustomerTools
{
    internal class PlatformSDKTool : SparkToolBase
    {
        public PlatformSDKTool(ReleaseDTO release, ReleaseFileDTO item) : base(release, false)
        {
            IncludedProfiles = "C++";
            PackageType = "SDK Install";
            CanInstall = true;
            CanLaunch = false;
            Version = release.ContainerVersion;
            Name = release.ReleaseName + " (C++ Toolchain)";
            InstallText = "This process will install the SDK on your local OS to support C++ compiling for the selected target platform.";
            LocalPath = Path.Combine(CustomerToolPaths.GetToolPath("Toolchain"), item.Path);
        }
        protected override async Task ExecuteDownload(IToolViewModel toolVM, CancellationToken cancellationToken)
        {
            await ExecuteDownloadInternal(toolVM, LocalPath, cancellationToken);
        }

        public override async Task InstallTool(IToolViewModel toolVM)
        {
            string? downloadFileName = LocalPath;
            string? downloadDirectory = Path.GetDirectoryName(downloadFileName);
            string zipPath = Path.Combine(downloadDirectory, "TempExtract");
            // This overload doesn't overwrite, so a file already present under TempExtract makes
            // the call throw.
            ZipFile.ExtractToDirectory(downloadFileName, zipPath);

            List<string> files = Directory.GetFiles(zipPath, "*.sh", SearchOption.AllDirectories).ToList();
            // Matching is case-insensitive on the full path, so a folder name containing "install"
            // also matches; First throws if nothing matches.
            string installScript = files.Where(x => x.ToLower().Contains("install")).First();
            string toolchain = files.Where(x => x.ToLower().Contains("toolchain")).First();

            await Task.Run(() =>
            {
                string executable;
                string args;
                if (OperatingSystem.IsLinux())
                {
                    executable = "/bin/bash"; 
                    // chmod 711 gives the owner full rights and everyone else execute only; the
                    // installer then runs under sudo with the toolchain script path as its
                    // argument.
                    args = $"-c \"chmod 711 '{installScript}' && chmod 711 '{toolchain}' && sudo '{installScript}' '{toolchain}' \"";
                }
                else
                {
                    toolVM.MainViewModel.Dialog.ShowDialog("Platform Error", "C++ Toolkit not supported on Windows", "Ok");
                    // Returning here still lets the continuation run, so the extracted files are
                    // removed on this path too.
                    return;
                }
                // Waits for the script, which the continuation's cleanup would otherwise delete
                // before it runs.
                ProcessUtility.RunProcessInWindow(executable, args, true);

            }).ContinueWith(result =>
            {
                // post process
                global::System.IO.Directory.Delete(zipPath, recursive: true);
            });
        }
    }
}
