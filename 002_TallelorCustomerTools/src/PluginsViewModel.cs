/*
 * Backs the popup that lists developer tools, built from two platform packages loaded from
 * embedded JSON and three fixed developer profiles. LoadItems fills each package's Downloads from
 * its own tool entries and from remote channel searches, with one background task per platform.
 * The visible list, SelectedDownloads, is a filtered view of the selected platform's Downloads,
 * and AddTool rebuilds it whenever the profile or platform changes. OpenPopup calls LoadItems
 * whenever the list is not marked loaded. The download, install, remove and launch commands all
 * act on SelectedTool and report progress through the bindable status properties. They share one
 * cancellation source, which Cancel signals.
 */
using Tallelor.CustomerTools.Views;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.System;
using Tallelor.Utility;
using Avalonia.Threading;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.CustomerTools
{
    internal class PluginsViewModel : Utility.ViewModelBase, IToolViewModel
    {
        
        /// <summary>
        /// One-shot request set by OpenPopup(true). The LoadItems continuation copies it into
        /// NewInstallVisible and clears it once every search has finished.
        /// </summary>
        private bool showNewInstallHelp = false;
        private bool newInstallVisible = false;
        private bool installHelpVisible = false;
        private bool downloadInProgress = false;
        private string percentText = "";
        private int downloadPercent = 0;

        /// <summary>
        /// False from the start of LoadItems until every platform search completes. OpenPopup
        /// reloads the list only while this is false.
        /// </summary>
        private bool toolListDownloaded = false;

        /// <summary>
        /// Tags matched against each tool's IncludedProfiles string. AddTool uses a substring test,
        /// so an IncludedProfiles value of "C#,WSL" joins both the C# and the WSL profile.
        /// </summary>
        public const string profileCPP = "C++";
        public const string profileCSharp = "C#";
        public const string profileWSL = "WSL";

        private readonly MainViewModel parentViewModel;
        private TorviNixToolBase selectedTool;
        /// <summary>
        /// Replaced by every download command; Cancel signals the most recent one.
        /// </summary>
        private CancellationTokenSource token;

        private ObservableCollection<PlatformSupportPackage> platformInfo = new ObservableCollection<PlatformSupportPackage>();
        private ObservableCollection<ProfileDefinition> profileDefinitions = new ObservableCollection<ProfileDefinition>();
        private ObservableCollection<TorviNixToolBase> tools = new ObservableCollection<TorviNixToolBase>();
        private PlatformSupportPackage selectedPlatformSupport;
        private ProfileDefinition selectedProfile;

        public string VersionString { get => "Welcome to OpenPV Developer Toolkit Version " + ParentViewModel.GetVersion(); }

        MainViewModel IToolViewModel.MainViewModel { get => parentViewModel; }

        internal ObservableCollection<ProfileDefinition> ProfileDefinitions { get => profileDefinitions; set => profileDefinitions = value; }

        internal ProfileDefinition SelectedProfile
        {
            get
            {
                return selectedProfile;
            }
            set
            {
                // The old profile is deselected before the new one is marked, so only one
                // ProfileDefinition shows as selected.
                if (selectedProfile != null)
                    selectedProfile.IsSelected = false;

                selectedProfile = value;

                if (selectedProfile != null)
                    selectedProfile.IsSelected = true;
                
                // Rebuilds the visible list for the new profile from
                // SelectedPlatformSupport.Downloads, so this needs a selected platform.
                LoadProfileTools();
                OnPropertyChanged(nameof(SelectedProfile));
            }
        }

        internal PlatformSupportPackage SelectedPlatformSupport
        {
            get
            {
                return selectedPlatformSupport;
            }
            set
            {
                selectedPlatformSupport = value;
                // The tool list shows the selected platform's tools, so it is rebuilt with it.
                if (SelectedProfile != null)
                    LoadProfileTools();
                OnPropertyChanged(nameof(SelectedPlatformSupport));
            }
        }



        internal ObservableCollection<PlatformSupportPackage> PlatformInfo { get => platformInfo; set => platformInfo = value; }

        internal ObservableCollection<TorviNixToolBase> SelectedDownloads { get => tools; set => tools = value; }

        public TorviNixToolBase SelectedTool
        {
            get
            {
                return selectedTool;
            }
            set
            {
                selectedTool = value;
                OnPropertyChanged(nameof(SelectedTool));
                // CanLaunch and CanInstall are derived from the selected tool, so bindings are
                // told to re-read them as well.
                OnPropertyChanged(nameof(CanLaunch));
                OnPropertyChanged(nameof(CanInstall));
            }
        }

        public bool NewInstallVisible { get => newInstallVisible; set { newInstallVisible = value; OnPropertyChanged(nameof(NewInstallVisible)); } }

        public bool InstallHelpVisible { get => installHelpVisible; set { installHelpVisible = value; OnPropertyChanged(nameof(InstallHelpVisible)); } }

        public bool DownloadInProgress { get => downloadInProgress; set { downloadInProgress = value; OnPropertyChanged(nameof(DownloadInProgress)); } }

        public int DownloadPercent { get => downloadPercent; set { downloadPercent = value; OnPropertyChanged(nameof(DownloadPercent)); } }

        public string PercentStatus { get => percentText; set { percentText = value; OnPropertyChanged(nameof(PercentStatus)); } }

        /// <summary>
        /// False when nothing is selected; otherwise the tool's own flag decides.
        /// </summary>
        public bool CanInstall { get => SelectedTool != null && SelectedTool.CanInstall; }

        public bool CanLaunch { get => SelectedTool != null && SelectedTool.CanLaunch; }

        public MainViewModel ParentViewModel { get => parentViewModel; }

        public bool ToolListDownloaded { get => toolListDownloaded; set { toolListDownloaded = value; OnPropertyChanged(nameof(ToolListDownloaded)); } }

        public PluginsViewModel(MainViewModel customerToolsViewModel)
        {
            this.parentViewModel = customerToolsViewModel;

            // Each embedded JSON resource becomes one PlatformSupportPackage. The order here sets
            // the default, because the first package is selected below.
            PlatformInfo.Add(JsonUtility.Deserialize<PlatformSupportPackage>(Properties.Resources.OpenViewPlatformSupport));
            PlatformInfo.Add(JsonUtility.Deserialize<PlatformSupportPackage>(Properties.Resources.OpenViewProPlatformSupport));

            ProfileDefinitions.Add(new ProfileDefinition() { ProfileName = "C# Developer Profile", ProfileTag = profileCSharp, ProfileDescription = "Develop in C# for Storyboard, GTK, Cairo and other User Interfaces.  Includes the OpenView Distribution along with Target and Development Support Plugins" });
            ProfileDefinitions.Add(new ProfileDefinition() { ProfileName = "C++ Developer Profile", ProfileTag = profileCPP, ProfileDescription = "Develop in C++ for OpenGL and Service Development scenarios. Includes Container Support (if Docker is installed) for Visual Studio Code as well as OpenView Distribution, Target and Development Support Plugins" });
            ProfileDefinitions.Add(new ProfileDefinition() { ProfileName = "WSL and Ubuntu Profile", ProfileTag = profileWSL, ProfileDescription = "Develop using QT Creator or WSL C++ Tools. Includes Container Support (if Docker is installed) for QT Creator as well as OpenView Distribution, Target and Development Support Plugins for Ubuntu and Windows" });

            // Assigns the fields directly rather than through the setters, so no tool list is
            // built before anything has been loaded.
            selectedPlatformSupport = PlatformInfo.FirstOrDefault();
            // The first profile, as the popup's list selects it, so a tool list loaded without the popup (Flash BSP) has one.
            selectedProfile = ProfileDefinitions.First();
        }

        internal void OpenPopup()
        {
            OpenPopup(false);
        }

        internal void OpenPopup(bool showNewVersionHelp)
        {
            showNewInstallHelp = showNewVersionHelp;
            
            // Works as a toggle. When this view is already the root popup it is dismissed;
            // otherwise any other popup is dismissed and a new PluginsView bound to this model is
            // shown.
            if (parentViewModel.Popup.RootPopup is PluginsView)
                parentViewModel.Popup.DismissPopup();
            else
            {
                parentViewModel.Popup.DismissPopup();
                parentViewModel.Popup.ShowPopup(new PluginsView() { DataContext = this });
            }

            // Checked again after the toggle, so the list loads only when the popup ended up open.
            if (parentViewModel.Popup.RootPopup is PluginsView)
            {

                // LoadItems(false) returns without waiting for the searches. Only exceptions
                // thrown before it returns reach this dialog; failures inside the background
                // searches do not.
                if (!ToolListDownloaded)
                {
                    try
                    {
                        //Load the profile and platform tools
                        LoadItems(false);
                    }
                    catch (Exception ex)
                    {
                        parentViewModel.Dialog.ShowDialog("Error", ex.Message, "Ok");
                    }
                }

            }

        }

        internal void ClosePopup()
        {
            parentViewModel.Popup.DismissPopup();
        }

        internal void CloseNewInstallHelp()
        {
            NewInstallVisible = false;
        }


        internal async void DownloadAll()
        {
            // Without a profile there is no filtered list to work through, so the user is told and
            // nothing starts.
            if (SelectedProfile == null)
            {
                parentViewModel.Dialog.ShowDialog("Selection Error", "No Profile selected to download", "Ok");
                return;
            }

            bool yesContinue = await parentViewModel.Dialog.ShowDialog("Continue?", "This process will download and install any missing components for the selected profile.  You may be prompted to install various components as the processes executes.  \r\nDo you wish to continue?", "Yes", "No");

            if (!yesContinue)
                return;

            // A fresh cancellation source for each run lets Cancel stop this run's downloads.
            DownloadInProgress = true;
            token = new CancellationTokenSource();
            List<TorviNixToolBase> installs = new List<TorviNixToolBase>();

            // Works in two passes. Every missing tool is downloaded first. Afterwards, only the
            // tools that then report CanInstall are installed, one at a time. Firmware images are
            // downloaded but left out of the install pass.
            foreach (TorviNixToolBase itm in SelectedDownloads)
            {
                if (!itm.IsDownloaded)
                {
                    // Selecting each item in turn moves the bound selection and refreshes
                    // CanInstall and CanLaunch while that item is processed.
                    SelectedTool = itm;
                    PercentStatus = "Downloading " + itm.Name + "...";
                    await itm.DownloadTool(this, token.Token);

                    if (itm.CanInstall && itm is not PlatformFirmwareTool)
                        installs.Add(itm);

                }
            }

            foreach (TorviNixToolBase itm in installs)
            {
                SelectedTool = itm;
                PercentStatus = "Installing " + itm.Name + "...";
                await itm.InstallTool(this);
            }

            // Each package re-checks its downloads after the run, so its state reflects the newly
            // fetched files.
            foreach (PlatformSupportPackage platform in PlatformInfo)
            {
                platform.CheckDownload();
            }

            DownloadInProgress = false;
        }

        internal async void DownloadTool()
        {
            if (SelectedTool == null)
            {
                parentViewModel.Dialog.ShowDialog("Selection Error", "No tool selected to download", "Ok");
                return;
            }

            DownloadInProgress = true;
            PercentStatus = "Downloading " + selectedTool.Name + "...";
            token = new CancellationTokenSource();
            // Only the selected tool is fetched; unlike DownloadAll, no install follows.
            await SelectedTool.DownloadTool(this, token.Token);

            foreach (PlatformSupportPackage platform in PlatformInfo)
            {
                platform.CheckDownload();
            }

            DownloadInProgress = false;
        }


        internal async void RemoveTool()
        {
            if (SelectedTool == null)
            {
                parentViewModel.Dialog.ShowDialog("Selection Error", "No tool selected to remove", "Ok");
                return;
            }

            // The tool is removed only when the user confirms this dialog.
            bool continueRemove = await ParentViewModel.Dialog.ShowDialog("Remove Tool", "Are you sure you want remove the selected download?", "Yes", "Cancel");

            if (!continueRemove)
                return;

            SelectedTool.RemoveTool(this);
        }

        internal void RefreshTools()
        {
            LoadItems(false);

        }

        internal void ShowInstallHelp()
        {
            if (SelectedTool == null)
            {
                parentViewModel.Dialog.ShowDialog("Selection Error", "No tool selected to install", "Ok");
                return;
            }

            if (!SelectedTool.IsDownloaded)
            {
                parentViewModel.Dialog.ShowDialog("Tool Not Ready", "Tool must be downloaded to install", "Ok");
                return;
            }

            // Only shows the help panel. InstallTool performs the install and hides the panel;
            // CancellInstall hides it without installing.
            InstallHelpVisible = true;
        }

        internal void CancellInstall()
        {
            InstallHelpVisible = false;
        }

        internal async void InstallTool()
        {
            // Hides the help panel first, so it closes even when the checks below stop the
            // install.
            InstallHelpVisible = false;

            if (SelectedTool == null)
            {
                parentViewModel.Dialog.ShowDialog("Selection Error", "No tool selected to install", "Ok");
                return;
            }

            if (!SelectedTool.IsDownloaded)
            {
                parentViewModel.Dialog.ShowDialog("Tool Not Ready", "Tool must be downloaded to install", "Ok");
                return;
            }

            await SelectedTool.InstallTool(this);
        }

        internal async void LaunchTool()
        {
            if (SelectedTool == null)
            {
                parentViewModel.Dialog.ShowDialog("Selection Error", "No tool selected to launch", "Ok");
                return;
            }

            if (!SelectedTool.IsDownloaded)
            {
                parentViewModel.Dialog.ShowDialog("Tool Not Ready", "Tool must be downloaded to launch", "Ok");
                return;
            }

            await SelectedTool.LaunchTool(this);

        }

        internal async void LaunchProfile()
        {
            // Picks the first launchable tool in list order and makes it the selection, replacing
            // whatever the user had chosen. If no tool can launch, SelectedTool becomes null and
            // the error below is shown.
            SelectedTool = SelectedDownloads.FirstOrDefault(x => x.CanLaunch);

            if (SelectedTool == null)
            {
                parentViewModel.Dialog.ShowDialog("Selection Error", "No tool selected to launch", "Ok");
                return;
            }

            if (!SelectedTool.IsDownloaded)
            {
                parentViewModel.Dialog.ShowDialog("Tool Not Ready", "Tool must be downloaded to launch", "Ok");
                return;
            }

            await SelectedTool.LaunchTool(this);

        }

        internal void Cancel()
        {
            // Signals the source created by the latest download command, whose token was handed to
            // DownloadTool.
            token.Cancel();
        }

        internal void LoadItems(bool wait = false)
        {
            // Marked not loaded first, so OpenPopup keeps retrying until the continuation below
            // finishes.
            this.ToolListDownloaded = false;

            ParentViewModel.IsWorking = true;

            List<Task> tasks = new List<Task>();

            foreach (PlatformSupportPackage platformSupport in platformInfo)
            {
                // Each package's Downloads is rebuilt from scratch on every load.
                // SelectedDownloads is not cleared here, and AddTool skips names already shown.
                platformSupport.Downloads.Clear();
                foreach (TorviNixToolBase itm in platformSupport.Tools)
                {
                    try
                    {

                        // Each tool entry names its concrete class in BaseClass. An instance of
                        // that type is created and the descriptive fields are copied onto it. Any
                        // failure, such as an unknown type name, skips just that entry.
                        Type type = Type.GetType(itm.BaseClass);
                        TorviNixToolBase tool = (TorviNixToolBase)Activator.CreateInstance(type);
                        Version ver = VersionUtility.GetAppVersion();

                        // The local path is the developer tools folder plus the tool name with
                        // spaces turned into underscores. For example, "Board Flasher" becomes
                        // "Board_Flasher".
                        tool.LocalPath = Path.Combine(ViewModel.CustomerToolPaths.GetToolPath("DeveloperTools"), itm.Name.Replace(" ", "_"));
                        tool.Name = itm.Name;
                        tool.Description = itm.Description;
                        tool.Version = itm.Version;
                        // Copies the resource list, so the new tool does not share the list held
                        // by the package entry.
                        if(itm.Resources != null)
                            tool.Resources = new List<Resource>(itm.Resources);

                        // Host filter: Any always qualifies, Ubuntu64 only on Linux and Windows64
                        // only on Windows. Entries of any other family are dropped.
                        if (itm.DevelopmentPlatform == PlatformFamily.Any)
                        {
                            AddTool(platformSupport, tool);
                        }
                        else if (itm.DevelopmentPlatform == PlatformFamily.Ubuntu64 && OperatingSystem.IsLinux())
                        {
                            AddTool(platformSupport, tool);
                        }
                        else if (itm.DevelopmentPlatform == PlatformFamily.Windows64 && OperatingSystem.IsWindows())
                        {
                            AddTool(platformSupport, tool);
                        }
                    }
                    catch { }

                }

                // The three channel searches for one platform run in sequence on one worker.
                // Different platforms run in parallel.
                tasks.Add(Task.Run(() =>
                {
                    LoadSparkItems(platformSupport, platformSupport.DemoSparkChannelName, "Demos", platformSupport.DemoSparkVersionFilter);
                    LoadSparkItems(platformSupport, platformSupport.FirmwareSparkChannelName, "Firmware", platformSupport.FirmwareSparkVersionFilter);
                    LoadSparkItems(platformSupport, platformSupport.PlatformSupportSparkChannelName, "Dependencies", platformSupport.PlatformSupportSparkVersionFilter);

                }));

            }

            Task cont = Task.Run(() =>
            {
                // Runs on a worker: waits for every platform search, then clears the busy flag and
                // one-time help request. A failed search still ends the busy state, but leaves the
                // list to be loaded again.
                NewInstallVisible = showNewInstallHelp;
                try
                {
                    Task.WaitAll(tasks.ToArray());
                }
                finally
                {
                    ParentViewModel.IsWorking = false;
                }
                this.ToolListDownloaded = true;
                showNewInstallHelp = false;
            });

            // With wait set, the caller blocks until the searches and the continuation end. The
            // tools found are added through posts to the UI thread, which can run after that.
            if (wait)
                cont.Wait();


        }

        private void AddTool(PlatformSupportPackage? platformSupport, TorviNixToolBase? tool)
        {
            // A null package means an existing Downloads entry is being refiltered. A tool is
            // shown when it belongs to the selected platform (or the package is null), its
            // IncludedProfiles contains the selected profile's tag or is exactly "All", and no
            // shown tool already has the same name. When names repeat, the first one added is
            // kept.
            if ((platformSupport == null || platformSupport == SelectedPlatformSupport) && (tool.IncludedProfiles.Contains(SelectedProfile.ProfileTag) || tool.IncludedProfiles == "All") && SelectedDownloads.Count(x => x.Name == tool.Name) == 0)
                SelectedDownloads.Add(tool);

            // Every tool passed with a package is recorded in that package's Downloads even when
            // it is not shown, so LoadProfileTools can refilter it later without searching again.
            if (platformSupport != null)
                platformSupport.Downloads.Add(tool);
        }

        internal void LoadSparkItems(PlatformSupportPackage platformSupport, string channelName, string property, string filter)
        {
            // Results are gathered in a local list on the worker thread and added to the bound
            // collections only afterwards, on the UI thread.
            List<TorviNixToolBase> releases = new List<TorviNixToolBase>();

            try
            {
                ClientContainerSearchDTO search = new ClientContainerSearchDTO()
                {
                    ChannelName = channelName,
                    ContainerVersionFilter = filter
                };

                // At most 100 containers per channel, taken in order of latest expiration date
                // first.
                SparkContainerDTOCollection containers = SparkTeamClient.SharedSparkClient.SearchContainers(search, 100);

                foreach (SparkContainerDTO cntr in containers.OrderByDescending(x => x.ExpirationDate))
                {
                    // The property argument selects the kind of result. Firmware splits each
                    // release into image files (firmware tools) and, on Linux only, sdk files (SDK
                    // tools). Demos keeps only the first container. Dependencies turns every file
                    // into a support tool. Any other value adds nothing.
                    if (property == "Firmware")
                    {
                        // Requests a download token for the container's release with a 15 minute
                        // expiry; its Contents lists the release's files.
                        ReleaseDTO token = SparkTeamClient.SharedSparkClient.GetDownloadToken(cntr.ReleaseID, DateTime.Now.AddMinutes(15), false);

                        foreach (ReleaseFileDTO rel in token.Contents)
                        {
                            if(rel.Path.StartsWith("image"))
                                releases.Add(new PlatformFirmwareTool(token, rel));
                            else if (rel.Path.StartsWith("sdk") && OperatingSystem.IsLinux())
                                releases.Add(new PlatformSDKTool(token, rel));

                        }
                    }
                    else if (property == "Demos")
                    {
                        ReleaseDTO token = SparkTeamClient.SharedSparkClient.GetDownloadToken(cntr.ReleaseID, DateTime.Now.AddMinutes(15), false);

                        releases.Add(new PlatformDemoTool(token));
                        // Stops after the first container, so only the one with the latest
                        // expiration date yields a demo.
                        break;

                    }
                    else if (property == "Dependencies")
                    {

                        ReleaseDTO token = SparkTeamClient.SharedSparkClient.GetDownloadToken(cntr.ReleaseID, DateTime.Now.AddMinutes(15), false);
                        AddDependencyItems(platformSupport, releases, token);
                    }

                }

            }
            catch
            {
                // Errors propagate out of the worker task, so Task.WaitAll in LoadItems sees them
                // and the list stays marked not loaded.
                throw;
            }

            // AddTool changes the bound collections, so it runs on the UI thread; Post queues the
            // work and returns at once.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (TorviNixToolBase itm in releases)
                {
                    AddTool(platformSupport, itm);
                }

            });


        }


        private void AddDependencyItems(PlatformSupportPackage platformSupport, List<TorviNixToolBase> releases, ReleaseDTO token)
        {
            // Every file in the release becomes its own PlatformSupportTool, and all of them share
            // the same token.
            foreach (ReleaseFileDTO rel in token.Contents)
                releases.Add(new PlatformSupportTool(token, rel));
        }

        internal void ShowSupportSite()
        {
            using (Process process = new Process())
            {
                // On Windows explorer.exe is given the address, and on Linux xdg-open is used
                // instead; both hand it to the default browser.
                string cmd = "explorer.exe";
                string path = @"https://support.example";
                if (OperatingSystem.IsLinux())
                    cmd = "xdg-open";

                try
                {
                    ProcessUtility.RunProcessInWindow(cmd, path, false);
                }
                catch (global::System.Exception ex)
                {
                    // A failure to start the opener is reported in a dialog rather than thrown.
                    ParentViewModel.Dialog.ShowDialog("Launch Error", "Unable to launch help at location '" + path + "'. Default Browser may not be configured.", "OK");
                }
            }
        }

        internal void LoadProfileTools()
        {
            // Clears the visible list and refills it from the selected platform's recorded
            // Downloads; no network search is made here.
            SelectedDownloads.Clear();

            foreach (TorviNixToolBase tool in SelectedPlatformSupport.Downloads)
            {
                AddTool(null, tool);
            }

            // The profile can launch when at least one shown tool can launch; with zero launchable
            // tools the flag stays false.
            SelectedProfile.CanLaunch = SelectedDownloads.Count(x => x.CanLaunch) > 0;
        }

    }
}
