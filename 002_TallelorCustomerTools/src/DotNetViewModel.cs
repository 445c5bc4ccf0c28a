/*
 * Holds the .NET project file and publish profile paths in the package's .NET info, each picked
 * through a file dialog and stored relative to the package info file's folder.
 */
using System.IO;
using Tallelor.Installer;
using Tallelor.Utility;

namespace Tallelor.CustomerTools
{
    internal class DotNetViewModel : ViewModelBase
    {
        private MainViewModel parentViewModel;

        private PackageInformation packageInfo;

        public string ProjectPath
        {
            get => packageInfo.DotNetInfo.ProjectPath;
            set
            {
                this.packageInfo.DotNetInfo.ProjectPath = value;
                // The new value is stored before the selected package's storyboard view model,
                // when there is one, re-reads paths from the project.
                parentViewModel.SelectedPackage.StoryboardViewModel?.ReadPathsFromProject();
                OnPropertyChanged();
            }
        }

        public string PublishProfile
        {
            get => packageInfo.DotNetInfo.PublishProfile;
            set
            {
                packageInfo.DotNetInfo.PublishProfile = value;
                OnPropertyChanged();
            }
        }

        public DotNetViewModel(MainViewModel parentViewModel, PackageInformation packageInfo)
        {
            this.parentViewModel = parentViewModel;
            this.packageInfo = packageInfo;

            // Creates DotNetInfo when missing, so both properties can read through it.
            if (packageInfo.DotNetInfo == null)
                packageInfo.DotNetInfo = new DotNetInformation();
        }

        internal async void SetProject()
        {
            // The picker opens at the current file, or at the package info folder when none is
            // set; a cancel returns null and changes nothing.
            var currentPath = Path.Combine(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), this.ProjectPath ?? "");
            var path = await parentViewModel.FileLocatorAsync("Pick Output Directory", "csproj", "DotNet Project", currentPath);

            if (path != null)
                this.ProjectPath = Path.GetRelativePath(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), path);
        }

        internal async void SetPublishProfile()
        {
            // Same relative storage and cancel handling as SetProject, applied to the .pubxml
            // publish profile.
            var currentPath = Path.Combine(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), this.PublishProfile ?? "");
            var path = await parentViewModel.FileLocatorAsync("Pick Publish Profile", "pubxml", "Publish Profile", currentPath);

            if (path != null)
                this.PublishProfile = Path.GetRelativePath(Path.GetDirectoryName(packageInfo.GetPackageInfoPath()), path);
        }
    }
}
