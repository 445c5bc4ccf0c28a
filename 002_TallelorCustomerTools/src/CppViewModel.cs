/*
 * The C++ project directory is stored in the package's C++ info, relative to the package info
 * file's folder. An install copies a CommandLine folder and an SDK folder for each supported
 * platform from the tool's platform path into an install folder inside that directory. It then
 * writes a small JSON info file holding the current version. The displayed texts re-read that info
 * file whenever they are asked for, so the file's presence is what marks an install, and each
 * method that changes the files raises the texts' change notifications.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Tallelor.Installer;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// View model for installing the C++ SDK and services into the project directory and showing
    /// which version is installed.
    /// </summary>
    internal class CppViewModel : ViewModelBase
    {
        private MainViewModel parentViewModel;

        private PackageInformation packageInfo;

        /// <summary>
        /// Changing the project directory moves where the info file is looked for, so
        /// InstalledFramework is re-read.
        /// </summary>
        public string ProjectPath
        {
            get => packageInfo.CppInfo.ProjectPath;
            set
            {
                packageInfo.CppInfo.ProjectPath = value;
                OnPropertyChanged();
                OnPropertyChanged("InstalledFramework");
            }
        }

        public string FrameworkButtonText
        {
            // Computed from the info file on every read; the setter stores nothing and only raises
            // the notification.
            get
            {
                var info = GetFrameworkInfo();

                if (info != null)
                    return "Update SDK & Services";
                else
                    return "Add SDK & Services";
            }
            set
            {
                OnPropertyChanged();
            }
        }

        public string InstalledFramework
        {
            // Also read from the info file on each get, giving the version line when the file
            // exists and the install prompt otherwise.
            get
            {
                var info = GetFrameworkInfo();

                if (info != null)
                    return $"Installed SDK: {info.FrameworkVersion}";
                else
                    return "No SDK Installed: To use TorviNix Services in your application, you must install the TorviNix C++ SDK into the project directory (and include it in your output) by using the button to the right.";
            }
            set
            {
                OnPropertyChanged();
            }
        }

        public string CurrentFramework
        {
            // Shows the version that an install would now write into the info file.
            get => $"Currently Available: {parentViewModel.GetVersion()}";
            set
            {
                OnPropertyChanged();
            }
        }

        private CppFrameworkInfo GetFrameworkInfo()
        {
            // Returns null when no info file exists at the path built from the current
            // ProjectPath.
            var path = GetFrameworkInfoPath();

            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);

                return JsonUtility.Deserialize<CppFrameworkInfo>(text);
            }

            return null;
        }

        private string GetFrameworkInfoPath()
        {
            // The info file sits inside the install folder, so deleting that folder also removes
            // the record of the install. The folder is in the project directory, which is relative
            // to the package directory.
            return Path.Combine(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), ProjectPath ?? "", "Tallelor.Client.Shared//TallelorFrameworkInfo.json");
        }

        public CppViewModel(MainViewModel parentViewModel, PackageInformation packageInfo)
        {
            this.parentViewModel = parentViewModel;
            this.packageInfo = packageInfo;

            // Creates CppInfo when the package has none, so ProjectPath and the info path never
            // read through a null.
            if (packageInfo.CppInfo == null)
                packageInfo.CppInfo = new CppInformation();
        }

        internal async void SetProjectDirectory()
        {
            var currentPath = Path.Combine(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), this.ProjectPath ?? "");
            var path = await parentViewModel.FolderLocatorAsync("Pick Project Directory", currentPath);

            // A cancelled dialog returns null and leaves ProjectPath unchanged; a pick is stored
            // relative to the package info folder.
            if (path != null)
                this.ProjectPath = Path.GetRelativePath(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), path);
        }

        internal async void InstallSDK()
        {
            // FinishProcess in the finally block pairs with this call, so it runs on every early
            // return and on exceptions, with result as its message.
            parentViewModel.StartProcess();

            var result = "Process Ended";

            try
            {
                var projectPath = Path.GetDirectoryName(this.packageInfo.GetPackageInfoPath());

                // The project path must be set and must exist relative to the package info folder;
                // otherwise the install stops before the console is cleared.
                if (ProjectPath == null || !Directory.Exists(Path.Combine(projectPath, ProjectPath)))
                {
                    parentViewModel.Console.AddConsoleLine("Please Select a Project Path.");
                    return;
                }

                var pathToFramework = GetFrameworkInfoPath();
                var directoryForFramework = Path.GetDirectoryName(pathToFramework);

                parentViewModel.Console.ClearConsole();
                parentViewModel.Console.AddConsoleLine($"Beginning SDK Install to Project Path {directoryForFramework}");

                // The install folder is deleted and recreated, so an update never mixes old and
                // new files, and the old info file goes with it.
                if (Directory.Exists(directoryForFramework)) Directory.Delete(directoryForFramework, true);
                Directory.CreateDirectory(directoryForFramework);

                var progressString = new Progress<string>(info =>
                {
                    parentViewModel.Console.AddConsoleLine(info);
                });

                var platformsToSupport = new PlatformFamily[] { PlatformFamily.OpenViewLinux, PlatformFamily.Windows64 };

                foreach (var platform in platformsToSupport)
                {
                    var pathToCommandLine = Path.Combine(parentViewModel.GetPlatformPath(platform), "CommandLine");
                    var pathToSdk = Path.Combine(parentViewModel.GetPlatformPath(platform), "SDK");

                    //Check both directories exist.
                    if (!Directory.Exists(pathToCommandLine) || !Directory.Exists(pathToSdk))
                    {
                        parentViewModel.Console.AddConsoleLine($"Could not find target support for {platform}.\n" +
                            $"Please download the necessary files from the PlugIns tab.");
                        result = "Process Ended";
                        return;
                    }

                    // Copying runs on a pool thread while the loop awaits it, so platforms install
                    // one after another, each into <install folder>/<platform>/CommandLine and
                    // /SDK.
                    result = await Task.Run(() =>
                    {
                        //Stop Watch Start.
                        var timer = global::System.Diagnostics.Stopwatch.StartNew();

                        //Install Command LIne to the Directory.
                        var installPath = Path.Combine(directoryForFramework, platform.ToString(), "CommandLine");
                        parentViewModel.Console.AddConsoleLine($"Installing Tallelor Services Application to {installPath}");

                        FileUtilities.CopyDirectory(pathToCommandLine, installPath, true, progressString, "");

                        //Install SDK to the Directory.
                        var installPathSDK = Path.Combine(directoryForFramework, platform.ToString(), "SDK");
                        parentViewModel.Console.AddConsoleLine($"Installing Tallelor Services Application to {installPathSDK}");
                        FileUtilities.CopyDirectory(pathToSdk, installPathSDK, true, progressString, "");

                        timer.Stop();

                        return "SDK Install Complete";
                    });
                }

                // Reached only after every platform was copied, so the info file records the
                // parent's version only for a complete install.
                var fileInfo = new CppFrameworkInfo
                {
                    FrameworkVersion = parentViewModel.GetVersion()
                };

                var jsonData = JsonUtility.Serialize(fileInfo);
                File.WriteAllText(GetFrameworkInfoPath(), jsonData);

                // Both texts derive from the info file just written, so they are refreshed here.
                OnPropertyChanged("InstalledFramework");
                OnPropertyChanged("FrameworkButtonText");
            }
            finally
            {
                parentViewModel.FinishProcess(result);
            }
        }

        internal void DeleteSDK()
        {
            var path = GetFrameworkInfoPath();
            var directory = Path.GetDirectoryName(path);

            // Removing the install folder removes the info file too, so both texts switch back to
            // the not-installed state. The folder must exist, since Directory.Delete throws when
            // it does not.
            Directory.Delete(directory, true);

            OnPropertyChanged("InstalledFramework");
            OnPropertyChanged("FrameworkButtonText");
        }
    }

    /// <summary>
    /// Shape of the JSON info file written by InstallSDK and read back by GetFrameworkInfo.
    /// </summary>
    public class CppFrameworkInfo
    {
        public string FrameworkVersion { get; set; }
    }
}
