/*
 * Wraps a Docker image as a tool that can be downloaded, launched and removed. The constructor
 * queries the local image list to decide whether the image is present. ExecuteDownload pulls the
 * image and queries again, and OnRemove deletes both the image and its container. Launching goes
 * through wsl: an existing container is restarted by name, and otherwise the user picks a
 * development folder, which is translated to a WSL path and fed into a launch script that the
 * subclass supplies through GetLaunchScript and that is written to the temp folder. The isShell
 * flag decides whether the process runs visibly after a notice dialog or hidden, followed by a
 * completion dialog.
 */
using Tallelor.System;
using Tallelor.Utility;
using System.Diagnostics;

namespace Tallelor.CustomerTools
{
    internal abstract class DockerBaseTool : TorviNixToolBase
    {
        /// <summary>
        /// Cached download state, set only by UpdateVersion and OnRemove; GetIsDownloaded returns
        /// it without querying docker again.
        /// </summary>
        private bool isDownloaded = false;
        private string imageName = string.Empty;
        private string containerName = string.Empty;
        /// <summary>
        /// Holds the uppercased image ID once the image is found; it stays empty until then, and
        /// OnRemove sets it to null.
        /// </summary>
        private string? version = string.Empty;
        private bool isShell = false;

        /// <summary>
        /// Runs a docker query synchronously through UpdateVersion, so isDownloaded and Version
        /// reflect the local image list as soon as the object exists.
        /// </summary>
        public DockerBaseTool(string imageName, string containerName, bool isShell)
        {
            this.imageName = imageName;
            this.containerName = containerName;
            this.isShell = isShell;
            this.PackageType = "Software Install";
            this.CanLaunch = true;
            this.CanInstall = false;
            this.InstallText = "This process will download the OpenView Select QT5 Container to your Operating System (Requires Docker)";
            UpdateVersion(imageName);            
        }

        private void UpdateVersion(string imageName)
        {
            // Prints only the IDs of local images matching imageName, so empty output means no
            // such image.
            ProcessUtility.RunProcess("docker", "images --filter=reference=" + imageName + " --format \"{{.ID}}\"", "", out string result, out string error);
            // The image counts as present only when docker printed something and wrote nothing to
            // stderr; if docker can't be run, the error output keeps this false.
            isDownloaded = !string.IsNullOrEmpty(result) && string.IsNullOrEmpty(error);
            if (isDownloaded)
                version = result.ToUpper();
            // Raised even when nothing was found, so bound views refresh the version text.
            OnPropertyChanged("Version");
        }

        /// <summary>
        /// The setter is empty, so the version changes only through UpdateVersion or OnRemove and
        /// any assignment is discarded.
        /// </summary>
        public override string Version { get { return version; } set { } }

        protected override bool GetIsDownloaded()
        {
            return isDownloaded;
        }

        /// <summary>
        /// Runs docker pull on a worker thread and echoes its output lines to the console through a
        /// Progress callback. The continuation reports success or the exception message, queries
        /// the image again and ends the process started here.
        /// </summary>
        protected override async Task ExecuteDownload(IToolViewModel toolVM, CancellationToken token)
        {
            toolVM.MainViewModel.Console.ClearConsole();
            toolVM.MainViewModel.StartProcess(null);
            string? downloadFileName = LocalPath;
            string? downloadDirectory = Path.GetDirectoryName(downloadFileName);
            
            await Task.Run(() =>
            {
                try
                {
                    toolVM.MainViewModel.Console.AddConsoleLine(String.Format("Downloading  {0}", imageName));
                    var progress = new Progress<CommandOutput>(info =>
                    {
                        toolVM.MainViewModel.Console.AddConsoleLine(info.Data);
                    });
                    ProcessUtility.RunProcessAsync("docker", string.Format("pull {0}", imageName), "", progress, token);
                    return "";
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }).ContinueWith(result =>
            {
                // An empty string is the success signal from the worker; any other value is the
                // error text.
                if (result.Result == "")
                    toolVM.MainViewModel.Console.AddConsoleLine("Image Downloaded");
                else
                    toolVM.MainViewModel.Console.AddConsoleLine(string.Format("Download Failed with Error error: {0}", result.Result));
                // Queries docker again so isDownloaded and Version match the image state after the
                // pull attempt, whether it succeeded or not.
                UpdateVersion(imageName);
                toolVM.MainViewModel.FinishProcess("");
            });
        }

        /// <summary>
        /// Ignores path. Forces removal of the image and then of the container by name, and resets
        /// the cached state without checking either command's output.
        /// </summary>
        protected override void OnRemove(string path)
        {
            ProcessUtility.RunProcess("docker", string.Format("image rm -f {0}", imageName), "", out string result, out string error);
            ProcessUtility.RunProcess("docker", string.Format("container rm -f {0}", containerName), "", out result, out error);
            isDownloaded = false;
            version = null;
            OnPropertyChanged("Version");
        }

        public override async Task LaunchTool(IToolViewModel toolVM)
        {
            // Lists containers with this name, running or stopped; if the output mentions the
            // image name, the container counts as already created.
            ProcessUtility.RunProcess("wsl", "docker ps --all --filter name=" + containerName, null, out string result, out string error);
            var containerCreated = result.Contains(imageName);

            Process? process = null;
            
            // An existing container is restarted attached and interactive, so the folder mounted
            // when it was created stays in use and no folder is asked for.
            if (containerCreated)
                process = ProcessUtility.CreateProcess("wsl", "docker start " + containerName + " --attach --interactive", null);
            else
            {
                var path = await toolVM.MainViewModel.FolderLocatorAsync("Please select your development folder");  
                // If the folder prompt yields no existing directory, process stays null and
                // nothing is launched.
                if (Directory.Exists(path))
                    process = ProcessUtility.CreateProcess("wsl", GetLaunchCommand(imageName, containerName, path), null);
            }
            if (process != null)
                await Task.Run(() =>
                {
                    if (!isShell)
                    {
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }

                    if(isShell)
                    {
                        // Blocks the worker thread until the user confirms, so the shell starts
                        // only after the dialog closes.
                        toolVM.MainViewModel.Dialog.ShowDialog("Launch Ready", string.Format("Launching container {0}.  \r\nYour development folder is mounted at \"/projects\".", containerName), "Ok").GetAwaiter().GetResult();
                    }

                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.RedirectStandardError = false;
                    process.StartInfo.RedirectStandardOutput = false;
                    process.Start();

                    if (!isShell)
                    {
                        toolVM.MainViewModel.Dialog.ShowDialog("Launch Complete", "Your application should launch in a few seconds", "Ok");
                    }
                });
        }

        protected abstract string GetLaunchScript(string imageName, string containerName, string workingDirectoryPath);

        /// <summary>
        /// Translates the folder to a WSL path before the subclass fills its template, then writes
        /// the script to launch_&lt;containerName&gt;.sh in the temp folder, replacing any earlier
        /// one. For example, container Tallelor.QTCreator gives launch_Tallelor.QTCreator.sh.
        /// Returns that script's WSL path in double quotes as the wsl argument.
        /// </summary>
        protected string GetLaunchCommand(string imageName, string containerName, string workingDirectoryPath)
        {
            workingDirectoryPath = TranslateToWSL(workingDirectoryPath);
            var scriptText = GetLaunchScript(imageName, containerName, workingDirectoryPath);
            string path = Path.Combine(Path.GetTempPath(), "launch_" + containerName + ".sh");
            File.WriteAllText(path, scriptText);
            return "\"" + TranslateToWSL(path) + "\"";
        }

        /// <summary>
        /// Doubles each backslash before passing the path to wslpath -a inside double quotes, and
        /// returns the trimmed output. If wslpath writes anything to stderr, the original path is
        /// returned unchanged.
        /// </summary>
        private static string TranslateToWSL(string path)
        {
            var processedPath = path.Replace("\\", "\\\\");
            ProcessUtility.RunProcess("wsl", "wslpath -a \"" + processedPath + "\"", null, out string resultVolumePath, out string errorVolumePath);
            if (string.IsNullOrEmpty(errorVolumePath))
                return resultVolumePath.Trim();
            return path;
        }
    }
}
