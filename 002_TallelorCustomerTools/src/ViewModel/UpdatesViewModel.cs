/*
 * Lists the releases of the app's channel from the shared Spark client, filters them for display,
 * and downloads or installs the one the user selects. RefreshList works on a pool thread: it finds
 * the channel for the current OS, subscribes the account to it if needed, builds release wrappers
 * marked installed by version, sorts them newest first and hands them to ReFilter. ReFilter posts
 * to the UI thread, where it rebuilds DownloadItems from releaseList, saves the filter settings
 * and sets UpdateAvailable. The filter properties read and write the parent's Settings directly.
 * Install and Download go through the parent's Downloads and Dialog view models.
 */
using Avalonia.Collections;
using Avalonia.Data.Core;
using Avalonia.Media;
using Avalonia.Threading;
using Tallelor.Utility;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Tallelor.CustomerTools.ViewModel
{
    internal class UpdatesViewModel : ChildViewModelBase<MainViewModel>
    {
        /// <summary>
        /// The full, unfiltered release list. RefreshList replaces it as a whole, and DownloadItems
        /// holds the subset that passes the current filter.
        /// </summary>
        private List<SparkReleaseViewModel> releaseList = new List<SparkReleaseViewModel>();
        public ObservableCollection<SparkReleaseViewModel> DownloadItems { get; set; } = new ObservableCollection<SparkReleaseViewModel>();
        public List<SparkTrackType> TrackList { get; set; } = new List<SparkTrackType>() { SparkTrackType.Local, SparkTrackType.Development, SparkTrackType.Canary, SparkTrackType.Beta, SparkTrackType.Release };

        SparkReleaseViewModel selectedViewModel;
        internal SparkReleaseViewModel SelectedRelease
        {
            get { return selectedViewModel; }
            set
            {
                // Clearing the old item's flag before setting the new one keeps at most one item
                // drawn as selected through this setter.
                if (selectedViewModel != null)
                    selectedViewModel.IsSelected = false;

                selectedViewModel = value;
                
                if (selectedViewModel != null)
                    selectedViewModel.IsSelected = true;
                
                OnPropertyChanged("SelectedRelease");
            }
        }

        bool show = false;
        internal bool UpdatesVisible
        {
            get { return show; }
            set { show = value; OnPropertyChanged("UpdatesVisible"); }
        }

        bool updateAvailable = false;
        internal bool UpdateAvailable
        {
            get { return updateAvailable; }
            set { updateAvailable = value; OnPropertyChanged("UpdateAvailable"); }
        }

        float opacity = 0;
        internal float UpdatesOpacity
        {
            get { return opacity; }
            set { opacity = value; OnPropertyChanged("UpdatesOpacity"); }
        }

        public bool FiltersVisible
        {
            // Each filter property stores its value in the parent's Settings, and every set
            // triggers ReFilter, which rebuilds the list and saves the settings.
            get => ParentViewModel.Settings.SparkFiltersVisible;
            set
            {
                ParentViewModel.Settings.SparkFiltersVisible = value;
                OnPropertyChanged("FiltersVisible");
                ReFilter();
            }
        }

        public string FilterText
        {
            get => ParentViewModel.Settings.SparkFilterString;
            set
            {
                ParentViewModel.Settings.SparkFilterString = value;
                OnPropertyChanged("FilterText");
                ReFilter();
            }
        }

        public SparkTrackType FilterTrack
        {
            get => ParentViewModel.Settings.SparkFilterTrack;
            set { 
                ParentViewModel.Settings.SparkFilterTrack = value;
                OnPropertyChanged("FilterTrack");
                ReFilter();
            }
        }
        internal async void HideUpdates(int timeBeforeHideMs = 0)
        {
            // The opacity drops to 0 after the requested delay, and the panel is hidden only one
            // second later.
            await Task.Delay(timeBeforeHideMs);
            UpdatesOpacity = 0;
            await Task.Delay(1000);
            UpdatesVisible = false;
        }

        internal void ShowUpdates()
        {
            UpdatesVisible = true;
            UpdatesOpacity = 1;
        }
        internal void ClosePopup()
        {
            // A close request is ignored while the parent's progress display is visible.
            if (!ParentViewModel.ProgressVisible)
                UpdatesVisible = false;
        }

        public UpdatesViewModel(MainViewModel parentViewModel) : base(parentViewModel) 
        {
            // The refresh runs in the background, so the constructor returns before any releases
            // are loaded.
            RefreshList();
        }

        internal void RefreshList()
        {
            // IsWorking is cleared both in this task's finally block and in ReFilter's posted
            // callback.
            ParentViewModel.IsWorking = true;
            List<SparkReleaseViewModel> releases = new List<SparkReleaseViewModel>();
            Task.Run(() =>
            {
                try
                {
                    // Unix platforms use one channel name and every other platform uses the other.
                    string channelName = Environment.OSVersion.Platform == PlatformID.Unix ? "OpenPV for Ubuntu" : "OpenPV for Windows";

                    var releaseInfo = SparkTeamClient.SharedSparkClient.GetAvailableReleases().Where(x => x.ChannelName == channelName).FirstOrDefault();
                    // A server without the app's channel lists nothing.
                    if (releaseInfo == null)
                    {
                        releaseList = releases;
                        ReFilter();
                        return;
                    }

                    var account = SparkTeamClient.SharedSparkClient.GetAccount();
                    // If the account has no subscription with this channel's ID, one is added and
                    // saved, so that GetSubscribedReleases below returns this channel.
                    if (account.Subscriptions.Where(x => x.ChannelID == releaseInfo.ChannelID).Count() == 0)
                    {
                        account.Subscriptions.Add(new SparkSubscriptionDTO() { ChannelID = releaseInfo.ChannelID, ReleaseName = releaseInfo.ReleaseName });
                        SparkTeamClient.SharedSparkClient.UpdateAccount(account);
                    }

                    var subscribedReleases = SparkTeamClient.SharedSparkClient.GetSubscribedReleases();
                    var releaseDTO = subscribedReleases.Where(x => x.ChannelName == channelName).FirstOrDefault();
                    if (releaseDTO != null)
                    {
                        // The executable's last write time stands in as the creation date of the
                        // local entry built below.
                        var buildDate = (new FileInfo(Assembly.GetExecutingAssembly().Location)).LastWriteTime;
                        var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

                        foreach (var release in releaseDTO.Releases)
                        {
                            // An item counts as installed when the running product version starts
                            // with its ContainerVersion. For example, "2.1.0+abc" matches a
                            // release "2.1.0".
                            releases.Add(new SparkReleaseViewModel(this, release, releaseInfo) { IsInstalled = version.StartsWith(release.ContainerVersion), IsAvailableOnline = true });
                        }
                        // When no listed release matches, the running build is added as a Local
                        // entry that is installed but not online. It uses the version text before
                        // '+', so "2.1.0+abc" becomes "2.1.0", and it has an empty ReleaseID.
                        if (releases.Count(x => x.IsInstalled) == 0)
                        {
                            var dto = new SparkReleaseDTO()
                            {
                                ContainerVersion = version.Split('+')[0],
                                CreationDate = buildDate,
                                ReleaseID = Guid.Empty,
                                TrackType = SparkTrackType.Local
                            };
                            releases.Add(new SparkReleaseViewModel(this, dto, releaseInfo) { IsInstalled = true, IsAvailableOnline = false });
                        }
                    }

                    // Negating the comparison sorts by UploadDate descending, which puts the
                    // newest release first. ReFilter relies on this when it sets UpdateAvailable.
                    releases.Sort(new Comparison<SparkReleaseViewModel>((x, y) => -x.UploadDate.CompareTo(y.UploadDate)));

                    releaseList = releases;
                    ReFilter();
                }
                catch
                {
                    throw;
                }
                finally
                {
                    ParentViewModel.IsWorking = false;
                }
            });
        }
        internal void Install()
        {
            Task.Run(() =>
            {
                try
                {
                    // The download token requested here expires 15 minutes from now. If no content
                    // path ends in the platform's extension, fileInfo is null, and the resulting
                    // exception is swallowed by the outer catch, which ends the install silently.
                    var download = SparkTeamClient.SharedSparkClient.GetDownloadToken(SelectedRelease.ReleaseDto.ReleaseID, DateTime.Now.AddMinutes(15), false);
                    var fileExt = Environment.OSVersion.Platform == PlatformID.Unix ? ".deb" : ".msi";
                    var fileInfo = download.Contents.FirstOrDefault(x => x.Path.EndsWith(fileExt));
                    var downloadToken = fileInfo.DownloadToken;

                    // The platform extension is appended to a temp file name, so the downloaded
                    // path ends in ".deb" or ".msi".
                    var localTempFilename = global::System.IO.Path.GetTempFileName() + fileExt;

                    // ExecuteDownload blocks this pool thread until the file is written, and the
                    // prompt's answer is then awaited synchronously on the same thread.
                    ParentViewModel.Downloads.ExecuteDownload("Downloading OpenPV Update", localTempFilename, downloadToken);
                    var response = ParentViewModel.Dialog.ShowDialog("Download Complete", "Your application is ready to install. Do you wish to close this version and begin the install?", "Yes", "No").GetAwaiter().GetResult();
                    if (response)
                    {
                        if (File.Exists(localTempFilename))
                        {
                            // The installer path is saved to settings before the installer is
                            // launched.
                            ParentViewModel.Settings.LastUpgradePath = localTempFilename;
                            ParentViewModel.SaveSettings();
                            try
                            {
                                if (Environment.OSVersion.Platform == PlatformID.Unix)
                                {
                                    // On Unix, bash opens a terminal that installs the package
                                    // with apt and relaunches the app only if the install
                                    // succeeds.
                                    ProcessStartInfo psInfo = new ProcessStartInfo
                                    {
                                        UseShellExecute = true,
                                        FileName = "/bin/bash",
                                        Arguments = "-c \"nohup xterm -fs 14 -fa DejaVuSansMono -e 'sudo apt install " + localTempFilename + " && nohup OpenPV.DeveloperToolkit'\""
                                    };
                                    Process.Start(psInfo);
                                }
                                else
                                {
                                    // Everywhere else, msiexec installs the package passively into
                                    // the folder built by CreateExeFolderPath, which is passed as
                                    // both INSTALLDIR and TARGETDIR.
                                    ProcessStartInfo psInfo = new ProcessStartInfo
                                    {
                                        UseShellExecute = true,
                                        FileName = "msiexec",
                                        Arguments = $"/i \"{localTempFilename}\" INSTALLDIR=\"{CreateExeFolderPath()}\" TARGETDIR=\"{CreateExeFolderPath()}\" /passive UPDATING_AUTOMATICALLY=1"
                                    };
                                    Process.Start(psInfo);
                                }
                                // The app closes only once the installer has started.
                                Environment.Exit(0);
                            }
                            catch (global::System.ComponentModel.Win32Exception ex)
                            {
                                // Native error 1223 shows the admin-rights dialog. Any other code
                                // is rethrown and swallowed by the outer catch.
                                if (ex.NativeErrorCode == 1223)
                                    ParentViewModel.Dialog.ShowDialog("Admin Required", "This installer requires Administrative rights to execute.", "Ok").GetAwaiter().GetResult();
                                else
                                    throw;
                            }
                        }
                    }
                    // This line is reached when the user declines, when the file is missing, or
                    // after the admin dialog. A successful launch exits the process before it.
                    File.Delete(localTempFilename);
                }
                catch (Exception ex)
                {
                }

                return;
            });
        }

        private string CreateExeFolderPath()
        {
            // For a release named "Chan" at version "2.1.0", this gives
            // LocalApplicationData/Programs/DortabexControls/Chan_2.1.0.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DortabexControls", $"{SelectedRelease.ReleaseName}_{SelectedRelease.ContainerVersion}");
        }

        internal void Download()
        {
            Task.Run(() =>
            {
                try
                {
                    var download = SparkTeamClient.SharedSparkClient.GetDownloadToken(SelectedRelease.ReleaseDto.ReleaseID, DateTime.Now.AddMinutes(15), false);
                    var fileExt = Environment.OSVersion.Platform == PlatformID.Unix ? ".deb" : ".msi";
                    var fileInfo = download.Contents.FirstOrDefault(x => x.Path.EndsWith(fileExt));
                    var downloadToken = fileInfo.DownloadToken;

                    // The save dialog is a window, so it opens from the UI thread.
                    string localPath = Dispatcher.UIThread.InvokeAsync(() => ParentViewModel.FileSaveDialogAsync("Save File", fileExt, "Installer", fileInfo.Path)).GetAwaiter().GetResult();
                    // A null path from the save dialog skips the download.
                    if (localPath != null)
                        ParentViewModel.Downloads.ExecuteDownload("Downloading OpenPV Update", localPath, downloadToken);
                }
                catch (Exception ex)
                {
                    // Any failure, including having no file with the platform extension, ends the
                    // task without notice.
                    return;
                }
            });
        }

        internal void ShowNotes()
        {
            // The release-notes text is treated as a file name and looked up among the release
            // contents. If a matching file is found, its download token is opened through the
            // shell; otherwise the notes text is shown in a dialog.
            var notes = SelectedRelease.ReleaseDto.ReleaseNotes;
            var url = GetReleaseNotesURL(notes);
            if (!String.IsNullOrEmpty(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                // The dialog's task is not awaited, so ShowNotes returns while the dialog is still
                // open.
                ParentViewModel.Dialog.ShowDialog("Release Notes for " + SelectedRelease.ContainerVersion, SelectedRelease.ReleaseDto.ReleaseNotes, "Ok");
            }
        }


        /// <summary>
        /// Returns the download token of the first content whose path contains fileName. An empty
        /// fileName matches the first file, and no match or any exception, including a null
        /// fileName, gives an empty string.
        /// </summary>
        public string GetReleaseNotesURL(string fileName)
        {
            string downloadUrl = string.Empty;
            try
            {
                var download = SparkTeamClient.SharedSparkClient.GetDownloadToken(SelectedRelease.ReleaseDto.ReleaseID, DateTime.Now.AddMinutes(15), false);
                foreach (var file in download.Contents)
                {
                    if (file.Path.Contains(fileName))
                    {
                        downloadUrl = file.DownloadToken;
                        return downloadUrl;
                    }
                }
            }
            catch
            {
            }
            return downloadUrl;
        }

        internal void ToggleFilters()
        {
            FiltersVisible = !FiltersVisible;
        }

        private void ReFilter()
        {
            // The work is posted to the UI thread because RefreshList calls ReFilter from a pool
            // thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                DownloadItems.Clear();
                foreach (var item in releaseList)
                    if (!(FiltersVisible && !item.IsInstalled) ||
                        (item.ReleaseDto.TrackType >= FilterTrack &&
                        (String.IsNullOrEmpty(FilterText) || item.ContainerVersion.Contains(FilterText))))
                    {
                        DownloadItems.Add(item);
                    }

                // save the settings
                ParentViewModel.Settings.SparkFilterTrack = FilterTrack;
                ParentViewModel.Settings.SparkFilterString = FilterText;
                ParentViewModel.Settings.SparkFiltersVisible = FiltersVisible;
                ParentViewModel.SaveSettings();


                // UpdateAvailable comes from the newest entry of the full list, not the filtered
                // one, and an empty list leaves it unchanged.
                if (releaseList.Count > 0)
                    UpdateAvailable = !releaseList.FirstOrDefault().IsInstalled;
                ParentViewModel.IsWorking = false;
            },
            DispatcherPriority.Normal);
        }
    }

    /// <summary>
    /// Wraps one release DTO together with its channel info for display in the updates list,
    /// exposing selection colors, status text and install state.
    /// </summary>
    internal class SparkReleaseViewModel : ChildViewModelBase<UpdatesViewModel>
    {
        SparkReleaseInfoDTO releaseDto;
        SparkReleaseDTO dto;
        /// <summary>
        /// LaunchPath always returns an empty string.
        /// </summary>
        public string LaunchPath { get { return string.Empty; } }

        bool isSelected;
        bool isAvailableOnline;

        bool isInstalled;

        public bool IsAvailableOnline
        {
            get => isAvailableOnline;
            set
            {
                isAvailableOnline = value;
                OnPropertyChanged(nameof(IsAvailableOnline));
            }
        }
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // IconColor and BackColor are derived from IsSelected, so their change
                // notifications are raised here as well.
                OnPropertyChanged(nameof(IconColor));
                OnPropertyChanged(nameof(BackColor));
            }
        }

        public IBrush IconColor
        {
            get => IsSelected ? Brushes.White : Brushes.DimGray;
            // The empty setters mean the colors come only from IsSelected.
            set { }
        }

        public IBrush BackColor
        {
            get => IsSelected ? Brushes.SteelBlue : Brushes.WhiteSmoke;
            set { }
        }

        /// <summary>
        /// The name comes from the channel info, so every item built in one refresh shares it.
        /// </summary>
        public string ReleaseName { get => releaseDto.ChannelName; }
        public string ContainerVersion { get => dto.ContainerVersion; }
        public string TrackName
        {
            get
            {
                switch (dto.TrackType)
                {
                    // Known tracks get display names, with Development shortened to "Dev". Any
                    // other value falls back to the enum's name.
                    case SparkTrackType.Development:
                        return "Dev";
                    case SparkTrackType.Canary:
                        return "Canary";
                    case SparkTrackType.Beta:
                        return "Beta";
                    case SparkTrackType.Release:
                        return "Release";
                    case SparkTrackType.Local:
                        return "Local";
                }
                return dto.TrackType.ToString();
            }
        }

        public bool HasReleaseNotes { get => !String.IsNullOrEmpty(dto.ReleaseNotes);  }

        public string AppStatus
        {
            get
            {
                // An item that is neither online nor installed shows "Error".
                if (IsAvailableOnline) 
                    return IsInstalled ? "Installed, and available online" : "Available online";
                else
                    return IsInstalled ? "Installed but not available online" : "Error";
            }
        }

        public DateTime UploadDate { get => dto.CreationDate; }

        public bool IsInstalled { 
            get => isInstalled;
            set
            {
                // Notifications fire only on a real change, and they cover the two strings derived
                // from this flag.
                if (isInstalled != value)
                {
                    isInstalled = value;
                    OnPropertyChanged(nameof(IsInstalled));
                    OnPropertyChanged(nameof(AppStatus));
                    OnPropertyChanged(nameof(InstallButtonText));
                }
            }
        }

        public string InstallButtonText { get => IsInstalled ? "Uninstall Release..." : "Install Release...";  }
        public SparkReleaseDTO ReleaseDto { get => dto; }

        internal SparkReleaseViewModel(UpdatesViewModel parentViewModel, SparkReleaseDTO dto, SparkReleaseInfoDTO releaseDto) : base(parentViewModel)
        {
            this.dto = dto;
            this.releaseDto = releaseDto;
        }
    }
}
