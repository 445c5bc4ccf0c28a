// Placeholder until issue 12 (packages): only the members the compiled shell calls, so the main
// window builds. Issue 12 deletes this file and writes the real PackageViewModel and
// NewPackageViewModel.
using Tallelor.Installer;

namespace Tallelor.CustomerTools
{
    class PackageViewModel
    {
        public PackageViewModel(MainViewModel parentViewModel, string path)
        {
            throw new NotImplementedException("Packages: issue 12");
        }

        internal PackageInformation PackageInfo { get; set; }
        internal string PackageInfoPath { get; set; }
        internal string PackageName { get; set; }
        internal string PackageDescription { get; set; }
        internal string ApplicationVersion { get; set; }
        internal Guid ApplicationId { get; set; }
        internal string SparkChannelName { get; set; }
        internal SparkViewModel SparkViewModel { get; set; }
        internal void InitModel() { }
        internal bool Validate() { return false; }
        internal void SavePackage() { }
    }

    class NewPackageViewModel
    {
        public NewPackageViewModel(MainViewModel parentViewModel)
        {
        }

        internal void Next() { }
    }
}
