using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Tallelor.Installer;
using Tallelor.Utility;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// The opened *.PackageInfo.json and the editor parts that work on it. The file is loaded at
    /// once, since the title and the recent list read it before InitModel runs.
    /// </summary>
    internal class PackageViewModel : ChildViewModelBase<MainViewModel>
    {
        public PackageViewModel(MainViewModel parentViewModel, string path) : base(parentViewModel)
        {
            PackageInfoPath = path;
            PackageInfo = PackageInformation.LoadPackageInformation(path);
        }

        internal PackageInformation PackageInfo { get; private set; }
        internal string PackageInfoPath { get; private set; }
        internal DotNetViewModel DotNetViewModel { get; private set; }
        internal StoryboardViewModel StoryboardViewModel { get; private set; }
        internal CppViewModel CppViewModel { get; private set; }
        internal SparkViewModel SparkViewModel { get; private set; }
        internal List<CanSetupViewModel> CanSetups { get; private set; }

        public string PackageName { get => PackageInfo.PackageName; set { PackageInfo.PackageName = value; OnPropertyChanged(); } }
        public string PackageDescription { get => PackageInfo.PackageDescription; set { PackageInfo.PackageDescription = value; OnPropertyChanged(); } }
        public string ApplicationVersion { get => PackageInfo.ApplicationVersion; set { PackageInfo.ApplicationVersion = value; OnPropertyChanged(); } }
        /// <summary>
        /// Kept in the PackageInfo file: JsonUtility is Newtonsoft, which does not heed the
        /// System.Text.Json [JsonIgnore] on PackageHeader.ApplicationId.
        /// </summary>
        public Guid ApplicationId { get => PackageInfo.ApplicationId; set { PackageInfo.ApplicationId = value; OnPropertyChanged(); } }
        internal string SparkChannelName => PackageInfo.GetSparkChannelName();

        public Tallelor.System.PlatformFamily[] PlatformFamilies => Enum.GetValues<Tallelor.System.PlatformFamily>();
        public ApplicationType[] ApplicationTypes => Enum.GetValues<ApplicationType>();
        public UserInterfaceType[] UserInterfaceTypes => Enum.GetValues<UserInterfaceType>();

        /// <summary>
        /// Runs after SelectedPackage is set: StoryboardViewModel reads SelectedPackage.DotNetViewModel.
        /// </summary>
        internal void InitModel()
        {
            DotNetViewModel = new DotNetViewModel(ParentViewModel, PackageInfo);
            StoryboardViewModel = new StoryboardViewModel(ParentViewModel, PackageInfo);
            CppViewModel = new CppViewModel(ParentViewModel, PackageInfo);
            SparkViewModel = new SparkViewModel(ParentViewModel);
            // Port 0, and every other port the package names a calibration for.
            CanSetups = PackageInfo.CanCalibrationFiles.Keys.Append(0u).Distinct().Order().Select(port => new CanSetupViewModel(ParentViewModel, this, port)).ToList();
        }

        internal bool Validate()
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(PackageName))
                errors.Add("Package Name is empty.");
            if (string.IsNullOrWhiteSpace(PackageInfo.PackageApplicationFolder))
                errors.Add("Application Folder is empty.");
            if (string.IsNullOrWhiteSpace(PackageInfo.PackageOutputDirectory))
                errors.Add("Package Output Directory is empty.");
            if (errors.Count > 0)
                ParentViewModel.Dialog.ShowDialog("Package Errors", string.Join("\n", errors), "OK");
            return errors.Count == 0;
        }

        /// <summary>
        /// Writes exactly what CheckForPackageChanges compares against.
        /// </summary>
        internal void SavePackage()
        {
            // First, since saving names a new calibration in PackageInfo.
            foreach (var canSetup in CanSetups)
                canSetup.Save(Path.GetDirectoryName(PackageInfoPath));
            File.WriteAllText(PackageInfoPath, JsonUtility.Serialize(PackageInfo));
            StoryboardViewModel.Save(StoryboardViewModel.StoryboardProjectInfo);
        }

        /// <summary>
        /// Saves, then packages this PackageInfo with the command line's --Package, its output in the console.
        /// </summary>
        internal async void GeneratePackage()
        {
            if (!Validate())
                return;
            SavePackage();
            ParentViewModel.StartProcess();
            ParentViewModel.Console.ClearConsole();
            var progress = new Progress<CommandLineProgressInfo>(info => ParentViewModel.Console.AddConsoleLine(info.Message));
            var directory = Path.GetDirectoryName(PackageInfo.GetPackageInfoPath());
            await Task.Run(() => ParentViewModel.RunCommandLineProcess($"--Package \"{directory}\" \"{PackageInfo.GetPackageInfoPath()}\"", directory, progress, CancellationToken.None))
                .ContinueWith(result => ParentViewModel.FinishProcess(result.IsFaulted ? result.Exception.InnerException.Message : ""));
        }
    }
}
