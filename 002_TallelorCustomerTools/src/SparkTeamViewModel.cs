/*
 * Wraps one team record for an Avalonia editor and holds its members, application containers,
 * devices, development keys and subscription. Load fills all of these from SparkTeamTools. Most
 * commands set a busy flag and text and run the SparkTeamTools call on a worker task. A
 * continuation then posts to the UI thread, which shows the outcome through SetResultText and
 * reloads only the list that changed. The text-input popups all share the addItemView field, and
 * the accept handlers read the entered text from that view's NewItemViewModel. DeviceViewModel and
 * KeyArtifactViewModel rows keep this team as their parent, so they can read its model.
 */
using Tallelor.CustomerTools.ViewModel;
using Tallelor.CustomerTools.Views;
using Tallelor.Spark;
using Tallelor.Utility;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TeamDTO = Tallelor.Spark.DataTransferObjects.TeamDTO;
using ContainerDTO = Tallelor.Spark.DataTransferObjects.ContainerDTO;
using Tallelor.Spark.DataTransferObjects;
using Avalonia.Layout;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// DataGrid Wrapper to edit Team Details
    /// </summary>
    /// <remarks>
    /// Call <see cref="Load"/> to populate the grid.
    /// </remarks>
    class SparkTeamViewModel : ChildViewModelBase<SparkTeamEditorViewModel>
    {
        #region Grid UI Members

        /// <summary>
        /// Bindable Development Key Artifact List
        /// </summary>
        public ObservableCollection<KeyArtifactViewModel> DevelopmentKeys { get; init; } = new();

        /// <summary>
        /// Bindable List of Team Devices
        /// </summary>
        public ObservableCollection<DeviceViewModel> Devices { get; init; } = new();

        /// <summary>
        /// Bindable List of Team Containers
        /// </summary>
        public ObservableCollection<ContainerDTO> Applications { get; init; } = new();

        /// <summary>
        /// Selected Key in combo box
        /// </summary>
        public KeyArtifactViewModel SelectedDevelopmentKey { get; set; }

        /// <summary>
        /// Selected Device in combo box
        /// </summary>
        public DeviceViewModel SelectedDevice { get; set; }

        /// <summary>
        /// Bindable List of Team Members
        /// </summary>
        public ObservableCollection<TeamDTO> TeamMembers { get; init; } = new();

        /// <summary>
        /// Bindable Subscription
        /// </summary>
        internal SubscriptionViewModel? Subscription { get; private set; }

        /// <summary>
        /// Selected Container in combo box
        /// </summary>
        public ContainerDTO SelectedApplication { get; set; }

        /// <summary>
        /// Selected TeamMember in combo box
        /// </summary>
        public TeamDTO SelectedTeamMember { get; set; }

        /// <summary>
        /// Holds the input popup that is currently shown. AddMember, RenameDevice and CreateKey
        /// each overwrite it, and their accept handlers cast its DataContext to read the text. Only
        /// one input popup can be tracked at a time.
        /// </summary>
        private NewItemView addItemView;
        /// <summary>
        /// Set by ShowSubscription. Back and UpdateSubscription dismiss whatever view it holds.
        /// </summary>
        private SubscriptionView selectView;

        /// <summary>
        /// True only when the team has an active paid subscription and the current user owns the
        /// team.
        /// </summary>
        public bool MemberControl => HasSubscription && IsOwner;

        /// <summary>
        /// Subscription is dereferenced without a null check, so LoadSubscription must run before
        /// this is read. The value is true only when the status is Active and the tier is not
        /// FreeTier.
        /// </summary>
        public bool HasSubscription => Subscription!.SubscriptionStatus == SubscriptionStatus.Active && !Subscription.SubscriptionTier.FreeTier;
        private bool viewSubscription = true;
        public bool ViewSubscription
        {
            get => viewSubscription;
            // Raises the change notification on every assignment, even when the value is the same.
            set
            {
                viewSubscription = value;
                OnPropertyChanged("ViewSubscription");
            }
        }
        #endregion

        #region Model Pass-through Properties
        /// <summary>
        /// Wrapped <see cref="TeamDTO.TeamName"/>
        /// </summary>
		public string TeamName
        {
            get { return model.TeamName; }
            set
            {
                model.TeamName = value;
                OnPropertyChanged("TeamName");
            }
        }
        /// <summary>
        /// Wrapped <see cref="TeamDTO.TeamID"/>
        /// </summary>
		public string TeamID
        {
            get { return model.TeamID.ToString(); }
            // No Setter
        }

        /// <summary>
        /// Returns the email of the first member in TeamMembers flagged IsOwner, or null when none
        /// is loaded. The setter discards any assigned value.
        /// </summary>
        public string OwnerEmailAddress
        {
            get => TeamMembers.Where(x => x.IsOwner).Select(x => x.MemberEmailAddress).FirstOrDefault();
            set { }
        }

        /// <summary>
        /// Wrapped <see cref="TeamDTO.IsOwner"/>
        /// </summary>
		public bool IsOwner => model.IsOwner;

        /// <summary>
        /// Wrapped <see cref="TeamDTO.TeamID"/>
        /// </summary>
        public string TeamIDShort => model.TeamID.ToString().Substring(0, 8);



        /// <summary>
        /// The backing store for Model and for every pass-through property. The constructor sets
        /// it, and LoadTeam passes it on to the replacement instance.
        /// </summary>
        TeamDTO model;

        public TeamDTO Model { get => model; set => model = value; }

        /// <summary>
        /// For example, a team named "Alpha" whose TeamID string starts with "1a2b3c4d" displays as
        /// "Alpha (1a2b3c4d)".
        /// </summary>
        public override string ToString()
        {
            return $"{TeamName} ({TeamIDShort})";
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the record; the collections stay empty until Load is called, as LoadTeam
        /// does.
        /// </summary>
        public SparkTeamViewModel(SparkTeamEditorViewModel teamVM, TeamDTO dto) : base(teamVM)
        {
            model = dto;
        }
        #endregion

        #region Button Command Methods
        /// <summary>
        /// Bindings re-read Subscription and the two flags derived from it after Subscription has
        /// been replaced.
        /// </summary>
        internal void UpdateSubscriptionProperties()
        {
            OnPropertyChanged("Subscription");
            OnPropertyChanged("HasSubscription");
            OnPropertyChanged("MemberControl");
        }

        /// <summary>
        /// The view is bound to this instance and stored in selectView, so that Back or
        /// UpdateSubscription can dismiss the same view later.
        /// </summary>
        internal void ShowSubscription()
        {
            selectView = new SubscriptionView() { DataContext = this };
            ParentViewModel.ParentViewModel.Popup.ShowPopup(selectView);
        }

        internal void Back()
        {
            ParentViewModel.ParentViewModel.Popup.DismissPopup(selectView);
        }
        /// <summary>
        /// The accept action reads the email back out of addItemView, so the view must be stored
        /// there before the popup is shown.
        /// </summary>
        internal void AddMember()
        {
            var vm = new NewItemViewModel()
            {
                Hint = "*Note: Team Members will also have access to create and manage apps and devices.",
                Label = "Member Email:",
                Title = "Add Team Member",
                ItemAccepted = AddMemberAccepted,
                ItemCancelled = Cancel
            };
            addItemView = new NewItemView() { DataContext = vm };
            ParentViewModel.ParentViewModel.Popup.ShowPopup(addItemView);
        }

        /// <summary>
        /// Clearing the field makes a second call do nothing.
        /// </summary>
        internal void Cancel()
        {
            if (addItemView is not null)
                ParentViewModel.ParentViewModel.Popup.DismissPopup(addItemView);
            addItemView = null;
        }


        /// <summary>
        /// The email is read on the UI thread before the worker starts. The task yields true when
        /// AddTeamMember returns a non-null result.
        /// </summary>
        internal void AddMemberAccepted()
        {
            ParentViewModel.IsWorking = true;
            ParentViewModel.WorkingText = "Adding Member...";

            var emailAddress = ((NewItemViewModel)addItemView.DataContext!).ItemText;

            Task.Run(() =>
            {
                if (TeamMembers.Any(x => x.MemberEmailAddress.ToLowerInvariant() == emailAddress.ToLowerInvariant()))
                    throw new ApplicationException("Member Already Exists");

                return SparkTeamTools.AddTeamMember(model.TeamID, emailAddress) is not null;
            }).ContinueWith((result) =>
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        // A faulted task with an ApplicationException shows that message as it
                        // stands; any other failure shows a generic message. In both cases the
                        // popup is closed.
                        if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                        {
                            if (result.Exception?.InnerException is ApplicationException)
                                ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                            else
                                ParentViewModel.SetResultText("Error Adding Member, Check that Member is a User in Spark", true);
                            Cancel();
                            return;
                        }

                        // When the add returns null, the popup stays open so the address can be
                        // edited and tried again. On success the members are reloaded before the
                        // popup closes.
                        if (result.Result)
                        {
                            LoadTeamMembers();
                            Cancel();
                            ParentViewModel.SetResultText("Member Added", false);
                        }
                        else
                        {
                            ParentViewModel.SetResultText("Member Add Failed or Member Email is Not Found", true);
                        }
                    }
                    finally
                    {
                        // The busy flag is cleared inside the UI-thread callback, so it stays set
                        // until the result has been handled.
                        ParentViewModel.IsWorking = false;
                    }
                });
            });
        }


        /// <summary>
        /// Does nothing when no member is selected. Otherwise it waits for the confirmation dialog
        /// before any work starts.
        /// </summary>
        internal async void RemoveMember()
        {
            if (SelectedTeamMember is not null)
            {
                var continueRemove = await ParentViewModel.ParentViewModel.Dialog.ShowDialog("Remove?", "Are you sure you want remove the selected project member?", "Yes", "Cancel");

                if (!continueRemove)
                    return;

                ParentViewModel.IsWorking = true;
                ParentViewModel.WorkingText = "Removing Member...";

                Task.Run(() =>
                {
                    // The owner check runs inside the task, so its message reaches the user
                    // through the same faulted branch as a service error.
                    if (SelectedTeamMember.IsOwner == true)
                        throw new ApplicationException("Can't Delete Owner, Delete Team Instead.");

                    // SelectedTeamMember is read here on the worker thread, so the selection at
                    // that moment is the one removed.
                    SparkTeamTools.RemoveTeamMember(Model.TeamID, SelectedTeamMember.MemberEmailAddress);
                }).ContinueWith((result) =>
                {
                    try
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                            {
                                ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                            }
                            else
                            {
                                LoadTeamMembers();
                                ParentViewModel.SetResultText("Member Removed", false);
                            }
                        });
                    }
                    finally
                    {
                        // Unlike in AddMemberAccepted, this finally wraps only the InvokeAsync
                        // call. The flag is therefore cleared once the UI work is queued, which
                        // can be before LoadTeamMembers runs.
                        ParentViewModel.IsWorking = false;
                    }
                });
            }
        }

        internal void PromoteApplication()
        {
            UpdateTrack(true);
        }

        internal void DemoteApplication()
        {
            UpdateTrack(false);
        }

        /// <summary>
        /// promote chooses between PromoteApplication and DemoteApplication. On success, LoadApps
        /// refreshes the list and restores the selection by container name.
        /// </summary>
        void UpdateTrack(bool promote)
        {
            if (SelectedApplication is not null)
            {
                ParentViewModel.IsWorking = true;
                ParentViewModel.WorkingText = "Updating Track...";

                Task.Run(() =>
                {
                    if (promote)
                        SparkTeamTools.PromoteApplication(Model, SelectedApplication);
                    else
                        SparkTeamTools.DemoteApplication(Model, SelectedApplication);
                }).ContinueWith((result) =>
                {
                    try
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                            {
                                ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                            }
                            else
                            {
                                LoadApps();
                                ParentViewModel.SetResultText("Track Changed", false);
                            }
                        });
                    }
                    finally
                    {
                        ParentViewModel.IsWorking = false;
                    }
                });
            }
        }

        /// <summary>
        /// Asks for confirmation first. Nothing happens when no application is selected.
        /// </summary>
        internal async void RemoveApplication()
        {
            if (SelectedApplication is not null)
            {
                var continueRemove = await ParentViewModel.ParentViewModel.Dialog.ShowDialog("Remove?", "Are you sure you want remove the selected Application Container?", "Yes", "Cancel");
                if (!continueRemove)
                    return;

                ParentViewModel.IsWorking = true;
                ParentViewModel.WorkingText = "Removing Application...";

                Task.Run(() =>
                {
                    SparkTeamTools.RemoveTeamContainer(Model, SelectedApplication);
                }).ContinueWith((result) =>
                {
                    try
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                            {
                                ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                            }
                            else
                            {
                                LoadApps();
                                ParentViewModel.SetResultText("Application Removed", false);
                            }
                        });
                    }
                    finally
                    {
                        ParentViewModel.IsWorking = false;
                    }
                });
            }
        }


        internal void PromoteDevice()
        {
            UpdateDeviceTrack(true);
        }

        internal void DemoteDevice()
        {
            UpdateDeviceTrack(false);
        }

        /// <summary>
        /// Asks for confirmation first. On failure the busy flag is cleared both in the UI callback
        /// and in the outer finally.
        /// </summary>
        internal async void RemoveDevice()
        {
            if (SelectedDevice is not null)
            {
                var continueRemove = await ParentViewModel.ParentViewModel.Dialog.ShowDialog("Remove?", "Are you sure you want remove the selected Device from Spark?", "Yes", "Cancel");
                if (!continueRemove)
                    return;

                ParentViewModel.IsWorking = true;
                ParentViewModel.WorkingText = "Removing Device...";
                Task.Run(() =>
                {
                    SparkTeamTools.RemoveTeamDevice(Model, SelectedDevice.Model);
                }).ContinueWith((result) =>
                {
                    try
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                            {
                                ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                                ParentViewModel.IsWorking = false;
                            }
                            else
                            {
                                LoadDevices();
                                ParentViewModel.SetResultText("Device Removed", false);
                            }
                        });
                    }
                    finally
                    {
                        ParentViewModel.IsWorking = false;
                    }
                });
            }
        }

        /// <summary>
        /// The prompt is prefilled with the device's current description. Accepting calls
        /// UpdateDeviceName, which reads the new text from addItemView.
        /// </summary>
        internal void RenameDevice()
        {
            if (SelectedDevice is not null)
            {
                var vm = new NewItemViewModel()
                {
                    Label = "Device Name:",
                    Title = "Edit Device Name",
                    ItemText = SelectedDevice.Description,
                    ItemAccepted = UpdateDeviceName,
                    ItemCancelled = Cancel
                };
                addItemView = new NewItemView() { DataContext = vm };
                ParentViewModel.ParentViewModel.Popup.ShowPopup(addItemView);
            }
        }

        /// <summary>
        /// The new name is read on the UI thread before the task starts.
        /// </summary>
        void UpdateDeviceName()
        {
            if (SelectedDevice is not null)
            {
                ParentViewModel.IsWorking = true;
                ParentViewModel.WorkingText = "Updating Device Name...";
                string name = ((NewItemViewModel)addItemView.DataContext!).ItemText;
                Task.Run(() =>
                {
                    // The name is written onto the DTO before RenameDevice sends it, so the
                    // in-memory device carries the new name even when the call fails. This holds
                    // until LoadDevices replaces the device.
                    SelectedDevice.Model.Description = name;
                    SparkTeamTools.RenameDevice(Model, SelectedDevice.Model);
                }).ContinueWith((result) =>
                {
                    try
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // On failure the popup stays open. On success the devices are
                            // reloaded, then the popup is closed.
                            if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                            {
                                ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                            }
                            else
                            {
                                LoadDevices();
                                Cancel();
                                ParentViewModel.SetResultText("Device Renamed", false);
                            }
                        });
                    }
                    finally
                    {
                        ParentViewModel.IsWorking = false;
                    }
                });
            }
        }

        /// <summary>
        /// Moves the selected device to or from a track. After the reload, DeviceViewModel.Track
        /// re-derives the track name from the device's group id.
        /// </summary>
        void UpdateDeviceTrack(bool promote)
        {
            if (SelectedDevice is not null)
            {
                ParentViewModel.WorkingText = "Updating Track...";
                ParentViewModel.IsWorking = true;
                Task.Run(() =>
                {
                    if (promote)
                        SparkTeamTools.PromoteDevice(Model, SelectedDevice.Model);
                    else
                        SparkTeamTools.DemoteDevice(Model, SelectedDevice.Model);
                }).ContinueWith((result) =>
                {
                    try
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                            {
                                ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                            }
                            else
                            {
                                LoadDevices();
                                ParentViewModel.SetResultText("Track Changed", false);
                            }
                        });
                    }
                    finally
                    {
                        ParentViewModel.IsWorking = false;
                    }
                });
            }
        }
        #endregion

        #region Load Methods
        /// <summary>
        /// Builds and fully loads a fresh instance on the worker thread, before anything is bound
        /// to it. On the UI thread, that instance then replaces this one at the same index in the
        /// parent's Teams and becomes the selected team. On failure the exception message is shown
        /// and Teams is left unchanged.
        /// </summary>
        internal void LoadTeam()
        {
            ParentViewModel.WorkingText = "Refreshing Team...";
            ParentViewModel.IsWorking = true;
            Task.Run(() =>
            {
                var result = new SparkTeamViewModel(ParentViewModel, model);
                result.Load();
                return result;
            }).ContinueWith((result) =>
            {
                try
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (result.Status != TaskStatus.RanToCompletion)
                        {
                            ParentViewModel.SetResultText(result.Exception?.InnerException?.Message, true);
                            return;
                        }

                        var index = ParentViewModel.Teams.IndexOf(this);
                        ParentViewModel.Teams.Remove(this);
                        ParentViewModel.Teams.Insert(index, result.Result);
                        ParentViewModel.SelectedTeam = result.Result;
                    });
                }
                finally
                {
                    ParentViewModel.IsWorking = false;
                }
            });
        }

        /// <summary>
        /// UpdateSubscriptionProperties must come after LoadSubscription, because the flags it
        /// notifies dereference Subscription.
        /// </summary>
        internal void Load()
        {
            LoadTeamMembers();
            LoadApps();
            LoadDevices();
            LoadKeys();
            LoadSubscription();
            UpdateSubscriptionProperties();
        }

        /// <summary>
        /// Unlike the other loaders, this one does not catch exceptions from GetTeamMembers, so
        /// they reach the caller.
        /// </summary>
        internal void LoadTeamMembers()
        {
            TeamMembers.Clear();
            foreach (var data in SparkTeamTools.GetTeamMembers(model.TeamID))
                TeamMembers.Add(data);
        }

        /// <summary>
        /// The old selection is remembered before clearing. Any exception while fetching is
        /// swallowed, which leaves a partial or empty list. The selection is restored by
        /// ContainerName, so a container still named "web" after the reload is selected again as
        /// its new object. It becomes null if that container is gone. The notification is raised by
        /// hand because the property setter does not raise one.
        /// </summary>
        internal void LoadApps()
        {
            var tempApp = SelectedApplication;
            Applications.Clear();
            try
            {
                foreach (var data in SparkTeamTools.GetTeamContainers(model.TeamID).Containers)
                    Applications.Add(data);
            }
            catch { }
            SelectedApplication = Applications.FirstOrDefault(x => x.ContainerName == tempApp?.ContainerName);
            OnPropertyChanged("SelectedApplication");
        }


        /// <summary>
        /// Works like LoadApps, but matches the previous selection by DeviceID, and the Clear call
        /// sits inside the try.
        /// </summary>
        internal void LoadDevices()
        {
            var tempDevice = SelectedDevice;
            try
            {
                Devices.Clear();
                foreach (var data in SparkTeamTools.GetTeamDevices(model.TeamID).Devices)
                    Devices.Add(new DeviceViewModel(this, data));
            }
            catch { }
            SelectedDevice = Devices.FirstOrDefault(x => x.Model.DeviceID == tempDevice?.Model.DeviceID);
            OnPropertyChanged("SelectedDevice");
        }

        /// <summary>
        /// Works like LoadApps, but matches the previous selection by ArtifactName. Rebuilding the
        /// rows also makes each key's IsLocal be read again.
        /// </summary>
        internal void LoadKeys()
        {
            var tempKey = SelectedDevelopmentKey;
            try
            {
                DevelopmentKeys.Clear();
                foreach (var data in SparkTeamTools.GetTeamDevelopmentKeys(model))
                    DevelopmentKeys.Add(new KeyArtifactViewModel(this, data));
            }
            catch { }
            SelectedDevelopmentKey = DevelopmentKeys.FirstOrDefault(x => x.ArtifactName == tempKey?.ArtifactName);
            OnPropertyChanged("SelectedDevelopmentKey");
        }

        /// <summary>
        /// Creates a new SubscriptionViewModel on every call. Bindings only see it after
        /// UpdateSubscriptionProperties runs.
        /// </summary>
        internal void LoadSubscription()
        {
            Subscription = new SubscriptionViewModel(this);
        }

        /// <summary>
        /// Calls UpdateOTA on the selected package's SparkViewModel only when a package is
        /// selected. It then re-notifies the derived flags, but not Subscription itself, and closes
        /// the subscription view.
        /// </summary>
        internal void UpdateSubscription()
        {
            ParentViewModel.ParentViewModel.SelectedPackage?.SparkViewModel.UpdateOTA();

            OnPropertyChanged("HasSubscription");
            OnPropertyChanged("MemberControl");

            ParentViewModel.ParentViewModel.Popup.DismissPopup(selectView);
        }

        /// <summary>
        /// This method sets the busy flag on the grandparent view model, not the parent. The flag
        /// is cleared right after the UI callback is posted, without waiting for it to run.
        /// </summary>
        internal async void RemoveKey()
        {
            if (SelectedDevelopmentKey is not null)
            {
                var continueRemove = await ParentViewModel.ParentViewModel.Dialog.ShowDialog("Remove?", "Are you sure you want remove the selected key?", "Yes", "Cancel");
                if (!continueRemove)
                    return;

                ParentViewModel.ParentViewModel.IsWorking = true;
                Task.Run(() =>
                {
                    SparkTeamTools.RemoveDevelopmentKey(Model, SelectedDevelopmentKey.Model);
                }).ContinueWith((result) =>
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                        {
                            ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                        }
                        else
                        {
                            LoadKeys();
                            ParentViewModel.SetResultText("Key Removed", false);
                        }
                    });
                    ParentViewModel.ParentViewModel.IsWorking = false;
                });
            }
        }

        /// <summary>
        /// Passes the selected key's name with "_DeviceKey" removed to CreateDevelopmentKey, then
        /// reloads the keys so that IsLocal is read again.
        /// </summary>
        internal void DownloadKey()
        {
            if (SelectedDevelopmentKey is not null)
            {
                ParentViewModel.ParentViewModel.IsWorking = true;
                Task.Run(() =>
                {
                    SparkTeamTools.CreateDevelopmentKey(Model, SelectedDevelopmentKey.ArtifactName.Replace("_DeviceKey", ""));
                }).ContinueWith((result) =>
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                        {
                            ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                        }
                        else
                        {
                            LoadKeys();
                            ParentViewModel.SetResultText("Key Downloaded", false);
                        }
                    });
                    ParentViewModel.ParentViewModel.IsWorking = false;
                });
            }
        }

        /// <summary>
        /// Accepting calls CreateKeyAccepted, which reads the typed name back from addItemView.
        /// </summary>
        internal void CreateKey()
        {
            var vm = new NewItemViewModel()
            {
                Hint = "Key will be created and shared with the team as well as added to the .ssh folder.",
                Label = "Key Name:",
                Title = "Create SSH Key",
                ItemAccepted = CreateKeyAccepted,
                ItemCancelled = Cancel
            };
            addItemView = new NewItemView() { DataContext = vm };
            ParentViewModel.ParentViewModel.Popup.ShowPopup(addItemView);
        }

        /// <summary>
        /// The typed name is converted with GetArtifactName before the duplicate check, because
        /// rows are compared by artifact name.
        /// </summary>
        internal void CreateKeyAccepted()
        {
            var keyName = ((NewItemViewModel)addItemView.DataContext!).ItemText;
            var artifactName = SparkTeamTools.GetArtifactName(keyName);

            if (DevelopmentKeys.Any(x => x.ArtifactName == artifactName))
            {
                // The dialog is not awaited, and the input popup stays open so that a different
                // name can be entered.
                _ = ParentViewModel.ParentViewModel.Dialog.ShowDialog("Duplicate Key", "This Key Name is already used.", "OK");
            }
            else
            {
                ParentViewModel.ParentViewModel.IsWorking = true;

                // The popup is dismissed before the work starts, but addItemView still refers to
                // it afterwards.
                ParentViewModel.ParentViewModel.Popup.DismissPopup(addItemView);
                Task.Run(() =>
                {
                    SparkTeamTools.CreateDevelopmentKey(Model, keyName);
                }).ContinueWith((result) =>
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (result.Status != TaskStatus.RanToCompletion && result.Exception?.InnerException is not null)
                        {
                            ParentViewModel.SetResultText(result.Exception.InnerException.Message, true);
                        }
                        else
                        {
                            LoadKeys();
                            ParentViewModel.SetResultText("Key Created", false);
                        }
                    });
                    ParentViewModel.ParentViewModel.IsWorking = false;
                });
            }
        }
        #endregion
    }

    /// <summary>
    /// One device row in the team's device list. The parent team supplies the group ids that Track
    /// compares against.
    /// </summary>
    class DeviceViewModel : ChildViewModelBase<SparkTeamViewModel>
    {
        public DeviceViewModel(SparkTeamViewModel teamVM, DeviceDTO dto) : base(teamVM)
        {
            Model = dto;
        }


        public DeviceDTO Model { get; set; }

        public string Description => Model.Description;

        public string Track
        {
            get
            {
                // The Beta group is checked first, so a device whose id matches both groups shows
                // "Beta". Any id matching neither group shows "Development".
                if (Model.GroopID == ParentViewModel.Model.BetaDeviceGroup)
                    return "Beta";
                else if (Model.GroopID == ParentViewModel.Model.ReleaseDeviceGroup)
                    return "Release";
                else
                    return "Development";
            }
        }

        public string PartNumber => Model.PartNumber;

        public string SerialNumber => Model.SerialNumber;

        public string DeviceID => Model.DeviceID.ToString();
    }
}
