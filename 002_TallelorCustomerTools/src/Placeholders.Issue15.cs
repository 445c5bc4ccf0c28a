// Placeholder until issue 15 (plugins): PluginsViewModel.cs needs PlatformSupportPackage and its
// embedded resources, so it is left out of the build and this class stands in with only the
// members the compiled shell calls. Issue 15 deletes this file.
using System.Collections.ObjectModel;

namespace Tallelor.CustomerTools
{
    internal class PluginsViewModel : Utility.ViewModelBase
    {
        readonly MainViewModel parentViewModel;

        public PluginsViewModel(MainViewModel customerToolsViewModel)
        {
            parentViewModel = customerToolsViewModel;
        }

        public string VersionString { get => "Welcome to OpenPV Developer Toolkit Version " + parentViewModel.GetVersion(); }
        public bool ToolListDownloaded { get; set; }
        internal ObservableCollection<PlatformSupportPackage> PlatformInfo { get; set; } = new ObservableCollection<PlatformSupportPackage>();
        internal void OpenPopup() { }
        internal void OpenPopup(bool showNewVersionHelp) { }
        internal void LoadItems(bool wait = false) { }
    }

    internal class PlatformSupportPackage
    {
        public Tallelor.System.PlatformFamily TargetPlatform { get; set; }
        public List<OpenPVToolBase> Downloads { get; set; } = new List<OpenPVToolBase>();
    }
}
