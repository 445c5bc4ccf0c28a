/*
 * Edits a package's Storyboard settings, which are stored in a Storyboard.Build.targets file
 * beside the package's .NET project. The constructor makes sure StoryboardInformation exists and
 * then reads the file. The read takes the first matching element for each setting and lists the
 * engine version folders. Save writes the values back into elements that already exist. The folder
 * and project pickers go through the parent view model's locator dialogs, and the project folder
 * is kept relative to the package info file's directory.
 */
using Tallelor.Installer;
using Avalonia.Platform.Storage;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Tallelor.CustomerTools
{
    internal class StoryboardViewModel : Utility.ViewModelBase
    {
        private MainViewModel parentViewModel;
        private PackageInformation packageInfo;
        private string storyboardProgramFolder;
        private string storyboardProjectFolder;
        private string storyboardExportFolder;
        private string startupArguments;
        private string applicationName;
        private string storyboardVersion;
        private ObservableCollection<string> versions = new ObservableCollection<string>();

        /// <summary>
        /// Enabled only while the targets file exists. The getter checks the disk on every read, so
        /// ReadPathsFromProject raises a change notification for it.
        /// </summary>
        public bool StoryboardProjectEnabled { get => File.Exists(StoryboardProjectInfo); set { } }
        /// <summary>
        /// The path joins the package info file's folder, the project's folder and the targets file
        /// name. For example, package info at C:\pkg\info.json with project App\App.csproj gives
        /// C:\pkg\App\Storyboard.Build.targets.
        /// </summary>
        public string StoryboardProjectInfo { get => Path.Combine(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), Path.GetDirectoryName(parentViewModel.SelectedPackage.DotNetViewModel.ProjectPath) ?? "", "Storyboard.Build.targets"); }
        public string StoryboardProjectInfoRelative { get => Path.Combine(Path.GetDirectoryName(parentViewModel.SelectedPackage.DotNetViewModel.ProjectPath) ?? "", "Storyboard.Build.targets"); }

        public string StoryboardProgramFolder { get => storyboardProgramFolder; set { storyboardProgramFolder = value; OnPropertyChanged(nameof(StoryboardProgramFolder)); } }
        public string StoryboardExportFolder { get => storyboardExportFolder; set { storyboardExportFolder = value; OnPropertyChanged(nameof(StoryboardExportFolder)); } }
        public ObservableCollection<string> StoryboardVersions { get => versions; }
        public string StoryboardVersion { get => storyboardVersion; set { storyboardVersion = value; OnPropertyChanged(nameof(StoryboardVersion)); } }


        /// <summary>
        /// Empty string unless both the folder and the name are set; otherwise folder plus name
        /// plus .gde. For example, Projects and Demo give Projects\Demo.gde.
        /// </summary>
        public string StoryboardProjectFile { get => (StoryboardProjectFolder != null && ApplicationName != null) ? Path.Combine(StoryboardProjectFolder, ApplicationName + ".gde") : string.Empty; set { } }
        /// <summary>
        /// Changing the folder also notifies StoryboardProjectFile, which is built from it.
        /// </summary>
        public string StoryboardProjectFolder { get => storyboardProjectFolder; set { storyboardProjectFolder = value; OnPropertyChanged(nameof(StoryboardProjectFolder)); OnPropertyChanged(nameof(StoryboardProjectFile)); } }
        public string ApplicationName { get => applicationName; set { applicationName = value; OnPropertyChanged(nameof(ApplicationName)); OnPropertyChanged(nameof(StoryboardProjectFile)); } }
        public string StartupArguements { get => startupArguments; set { startupArguments = value; OnPropertyChanged(nameof(StartupArguements)); } }

        public StoryboardViewModel(MainViewModel parentViewModel, PackageInformation packageInfo)
        {
            this.parentViewModel = parentViewModel;
            this.packageInfo = packageInfo;

            if (packageInfo.StoryboardInfo == null)
                packageInfo.StoryboardInfo = new StoryboardInformation();

            ReadPathsFromProject();
        }

        internal async void SetStoryboardProgramFolder()
        {
            // A null result means the picker was dismissed, so the current value is kept.
            string path = await parentViewModel.FolderLocatorAsync("Pick Storyboard Application Folder", StoryboardProgramFolder);

            if (path != null)
            {
                StoryboardProgramFolder = path;
            }

        }

        internal async void SetStoryboardExportFolder()
        {
            string currentPath = string.Empty;

            // Seeds the picker by combining the stored folder with the package folder;
            // Path.Combine returns the stored value alone when it is already absolute.
            if (StoryboardExportFolder != null)
                currentPath = Path.Combine(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), StoryboardExportFolder);
            

            string path = await parentViewModel.FolderLocatorAsync("Pick Storyboard Export Folder",currentPath);

            if (path != null)
            {
                // The picked path is stored exactly as returned, not made relative.
                StoryboardExportFolder = path;
            }


        }

        internal async void SetStoryboardProject()
        {
            string currentPath = string.Empty;

            if (StoryboardProjectFile != null)
                currentPath = Path.Combine(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), StoryboardProjectFile);
            

            string path = await parentViewModel.FileLocatorAsync("Select your Storyboard Project", "gde", "Storyboard Project", currentPath);

            if (path != null)
            {
                // The folder is stored relative to the package folder, and the file name without
                // its extension becomes ApplicationName. For example, C:\pkg\sb\Demo.gde with the
                // package at C:\pkg gives sb and Demo.
                StoryboardProjectFolder = Path.GetDirectoryName(Path.GetRelativePath(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), path));
                ApplicationName = Path.GetFileNameWithoutExtension(path);               
            }
        }


        internal void ReadPathsFromProject()
        {
            // Without the targets file nothing is read, and the properties keep their current
            // values.
            if (File.Exists(StoryboardProjectInfo))
            {
                string packageContent = File.ReadAllText(StoryboardProjectInfo);
                XDocument doc = XDocument.Parse(packageContent);

                // Each setting comes from the first element of that name anywhere in the file; a
                // missing element sets the property to null.
                StoryboardProgramFolder = doc.Descendants("StoryboardProgramFolder").FirstOrDefault()?.Value;
                ApplicationName = doc.Descendants("StoryboardAppName").FirstOrDefault()?.Value;
                StoryboardProjectFolder = doc.Descendants("StoryboardProjectFolder").FirstOrDefault()?.Value;
                StoryboardVersion = doc.Descendants("StoryboardVersion").FirstOrDefault()?.Value;
                StoryboardExportFolder = doc.Descendants("StoryboardExportFolder").FirstOrDefault()?.Value;

                if (StoryboardProgramFolder != null)
                {
                    // Version choices are the subfolder names under Storyboard_Engine in the
                    // program folder, and they are appended to the existing list. For example, a
                    // folder Storyboard_Engine\2.1 yields 2.1.
                    string versionsPath = Path.Combine(StoryboardProgramFolder, "Storyboard_Engine");
                    if (Directory.Exists(versionsPath))
                    {
                        string[] directories = Directory.GetDirectories(versionsPath);


                        foreach (string dir in directories)
                        {
                            versions.Add(Path.GetFileName(dir));
                        }
                    }
                }
            }

            // These two properties are computed from the file and have no setter logic, so their
            // change is raised here.
            OnPropertyChanged(nameof(StoryboardProjectInfo));
            OnPropertyChanged(nameof(StoryboardProjectEnabled));
        }

        internal void Save(string storyboardProjectInfo)
        {
            if (File.Exists(storyboardProjectInfo))
            {
                string packageContent = File.ReadAllText(StoryboardProjectInfo);

                // Whitespace is preserved so that the rewritten file keeps its layout apart from
                // the changed values.
                XDocument doc = XDocument.Parse(packageContent, LoadOptions.PreserveWhitespace);

                // Only elements already present are updated; a setting with no element in the file
                // is not added.
                XElement description = doc.Descendants("StoryboardProgramFolder").FirstOrDefault();
                if (description != null)
                    description.Value = StoryboardProgramFolder;

                description = doc.Descendants("StoryboardAppName").FirstOrDefault();
                if (description != null)
                    description.Value = ApplicationName;

                description = doc.Descendants("StoryboardProjectFolder").FirstOrDefault();
                if (description != null)
                    description.Value = StoryboardProjectFolder;


                description = doc.Descendants("StoryboardVersion").FirstOrDefault();
                if (description != null)
                    description.Value = StoryboardVersion;

                description = doc.Descendants("StoryboardExportFolder").FirstOrDefault();
                if (description != null)
                    description.Value = StoryboardExportFolder;


                // Writes the document to the path that was passed in.
                doc.Save(storyboardProjectInfo);
            }
        }
    }
}
