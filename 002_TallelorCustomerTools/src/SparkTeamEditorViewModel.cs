/*
 * Lists the Spark projects (teams) the signed-in user can see and handles creating and deleting
 * them. LoadTeams reads subscription tiers on the calling thread, builds a SparkTeamViewModel per
 * project on a worker, and swaps them into Teams on the UI thread. CreateTeam and RemoveTeam open
 * a NewItemView popup whose accept callback, CreateTeamAccepted or RemoveTeamInternal, reads the
 * text typed there through addItemView. Cancel dismisses that popup and clears the field. Long
 * operations set IsWorking and WorkingText while running and report their outcome through
 * SetResultText.
 */
using System;
using System.Collections.Generic;
using Tallelor.Spark;
using Tallelor.Utility;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Mime;
using System.Threading.Tasks;
using Tallelor.CustomerTools.ViewModel;
using Tallelor.CustomerTools.Views;
using Avalonia.Data.Converters;
using Tallelor.Spark.DataTransferObjects;
using Avalonia.Threading;
using Tallelor.Spark.Client;

namespace Tallelor.CustomerTools
{
    class SparkTeamEditorViewModel : ChildViewModelBase<MainViewModel>
    {
        /// <summary>
        /// The popup currently open for create or delete. The accept handlers read its DataContext,
        /// so they depend on this being set by CreateTeam or RemoveTeam.
        /// </summary>
        NewItemView? addItemView;
        bool isError = false;
        bool hasAdminSubscriptions = false;
        string? resultText;
        SparkTeamViewModel? selectedTeam;
        /// <summary>
        /// Refilled by LoadTeams. SubscriptionTiers returns a new array copied from it on every
        /// read.
        /// </summary>
        List<SubscriptionTierDTO> tiers = new();

        /// <summary>
        /// Bound to the view, and changed only inside Dispatcher.UIThread callbacks.
        /// </summary>
        public ObservableCollection<SparkTeamViewModel> Teams { get; init; } = new();

        bool isWorking = false;

        public bool IsWorking
        {
            get
            {
                return isWorking;
            }
            set
            {
                isWorking = value;

                OnPropertyChanged(nameof(IsWorking));
            }
        }

        string? workingText;

        public string? WorkingText
        {
            get
            {
                return workingText;
            }
            set
            {
                workingText = value;

                OnPropertyChanged(nameof(WorkingText));
            }
        }

        /// <summary>
        /// True if the user is able to create subscriptions for their projects
        /// </summary>
        public bool HasAdminSubscriptions
        {
            get => hasAdminSubscriptions;
            set => OnSetValue(ref hasAdminSubscriptions, value);
        }

        /// <summary>
        /// The result of the last operation. Typically success or failure with error information.
        /// </summary>
        public string? ResultText
        {
            get
            {
                return resultText;
            }
            set
            {
                OnSetObject(ref resultText, value);
            }
        }

        public bool IsError
        {
            get
            {
                return isError;
            }
            set
            {
                OnSetValue(ref isError, value);
            }
        }

        public SubscriptionTierDTO[] SubscriptionTiers
        {
            get
            {
                return tiers.ToArray();
            }
        }

        /// <summary>
        /// The project to be worked on.
        /// </summary>
        public SparkTeamViewModel? SelectedTeam
        {
            get
            {
                return selectedTeam;
            }
            set
            {
                OnSetObject(ref selectedTeam, value);
            }
        }

        public SparkTeamEditorViewModel(MainViewModel parentViewModel) : base(parentViewModel)
        {
        }

        internal void CreateTeam()
        {
            var vm = new NewItemViewModel()
            {
                Hint = "*Note: Project Names can't be changed after they are created",
                Label = "Project Name:",
                Title = "Create New Project",
                ItemAccepted = CreateTeamAccepted,
                ItemCancelled = Cancel
            };

            
                // Kept so CreateTeamAccepted can read the typed name back from the popup's view
                // model.
                this.addItemView = new NewItemView { DataContext = vm };
                ParentViewModel.Popup.ShowPopup(this.addItemView!);
            

        }

        internal void CreateTeamAccepted()
        {
            var name = ((NewItemViewModel)addItemView!.DataContext!).ItemText;

            // An empty name leaves the popup open, so the user can type a name and accept again.
            if(String.IsNullOrEmpty(name))
            {
                ParentViewModel.Dialog.ShowDialog("New Project", "Project Name is Empty.", "Ok");

                return;
            }

            IsWorking = true;
            WorkingText = "Creating Team";

            ParentViewModel.Popup.DismissPopup(addItemView!);

            Task.Run(() =>
            {
                var team = new TeamDTO { TeamName = name };
                return SparkTeamTools.AddTeam(team);
            })
            .ContinueWith(result =>
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A status other than RanToCompletion means AddTeam threw. It is checked first
                    // because reading Result on a faulted task rethrows.
                    if (result.Status != TaskStatus.RanToCompletion)
                    {
                        SetResultText("System was not able to add the new project.", true);
                        IsWorking = false;
                        return;
                    }

                    if (result.Result != null)
                    {
                        // Queued rather than called directly. It dismisses the already-dismissed
                        // popup again and clears addItemView.
                        Dispatcher.UIThread.InvokeAsync(Cancel);

                        var teamVM = new SparkTeamViewModel(this, result.Result);
                        // The new project is loaded, added and selected, so the editor shows it
                        // right away.
                        teamVM.Load();
                        Teams.Add(teamVM);
                        SelectedTeam = teamVM;
                        ParentViewModel.Dialog.ShowDialog("New Project", "Your new project is ready for use. Projects start with an 'OpenPV Free' Subscription.  \r\n\r\nClick the 'View Subscription' button on the bottom left to change your subscription at any time.", "Ok");
                        SetResultText("New Project Added", false);
                    }
                    else
                        SetResultText("Could not Add Project", false);

                    IsWorking = false;
                });
            });
        }

        /// <summary>
        /// Removes the pop window if there is an error or if the user cancelled the operation.
        /// </summary>
        internal void Cancel()
        {
            // With no popup recorded there is nothing to dismiss. Clearing the field stops a
            // second call from dismissing the same view again.
            if (addItemView != null)
                ParentViewModel.Popup.DismissPopup(addItemView);

            addItemView = null;
        }

        internal void ClosePopup()
        {
            // Passes null rather than a specific view, unlike Cancel.
            ParentViewModel.Popup.DismissPopup(null);
        }

        /// <summary>
        /// Shows the confirmation pop-window to confirm project removal.
        /// </summary>
        internal void RemoveTeam()
        {
            if (SelectedTeam != null)
            {
                // Only owners get the confirmation popup; everyone else gets an error dialog.
                if (SelectedTeam.IsOwner)
                {
                    // The text box starts with "DELETE", but RemoveTeamInternal compares the entry
                    // with the project name. For a project named "Solar", the user must replace
                    // "DELETE" with "Solar", or nothing is deleted.
                    var vm = new NewItemViewModel
                    {
                        Label = "Project Name",
                        Title = "Are you Sure? Enter the Project Name to Verify.",
                        Hint = "This will delete the project, groups and all devices",
                        ItemText = "DELETE",
                        ItemAccepted = RemoveTeamInternal,
                        ItemCancelled = Cancel
                    };


                    addItemView = new NewItemView { DataContext = vm };

                    ParentViewModel.Popup.ShowPopup(addItemView);
                }
                else
                {
                    ParentViewModel.Dialog.ShowDialog("Remove Error", "You must be the project owner to delete this project", "Ok");

                }
            }
        }

        /// <summary>
        /// Removes  the project from the cloud servers.
        /// </summary>
        internal void RemoveTeamInternal()
        {
            if (SelectedTeam != null)
            {

                var name = ((NewItemViewModel)addItemView!.DataContext!).ItemText;

                // The owner check is repeated because SelectedTeam may have changed while the
                // popup was open.
                if (!SelectedTeam.IsOwner || SelectedTeam.TeamName != name)
                {

                    ParentViewModel.Dialog.ShowDialog("Remove Error", "Project name did not match, the project was not deleted", "Ok");
                    return;
                }

                // Deletion stops here while the selected project still lists any device.
                if (SelectedTeam.Devices.Count > 0)
                {
                    ParentViewModel.Dialog.ShowDialog("Remove Error", "Projects with devices can not be deleted. Remove any devices before deleteing.", "Ok");
                    return;
                }

                IsWorking = true;
                WorkingText = "Removing Team";

                ParentViewModel.Popup.DismissPopup(addItemView!);

                // The confirmed project is kept, so a selection change meanwhile removes no other.
                var team = SelectedTeam;
                Task.Run(() =>
                {
                    // RemoveTeam returns nothing, so failure shows up only as a non-completed task
                    // status in the continuation.
                    SparkTeamTools.RemoveTeam(team.Model);
                })
                .ContinueWith(result =>
                {
                    // Teams is bound to the view, so it changes on the UI thread.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                    if (result.Status != TaskStatus.RanToCompletion)
                        SetResultText("Attempt to remove project was not successful.", true);
                    else
                    {
                        Teams.Remove(team);
                        SetResultText("Project Removed.", false);
                    }

                    IsWorking = false;
                    });
                });
            }
        }

        /// <summary>
        /// Calls the cloud web service with the customers login and password to get
        /// all the teams they have access to.
        /// </summary>
        internal Task LoadTeams()
        {
            // Returns null rather than a task when the parent is not logged in. Everything up to
            // Task.Run, including the feature check and the tier download, runs on the calling
            // thread.
            if (!ParentViewModel.LoggedIn)
                return null;

            HasAdminSubscriptions = SparkTeamClient.SharedSparkClient.IsAuthorizedForFeature(@"TeamSubscriptions");

            IsWorking = true;
            WorkingText = "Loading Projects";

            SubscriptionTierDTOCollection stc = SparkTeamClient.SharedSparkClient.GetSubscriptionTiers(true);

            // Tiers are cleared and refilled from the server on every load, not merged.
            tiers.Clear();

            foreach (SubscriptionTierDTO t in stc)
                tiers.Add(t);


            return Task.Run(() =>
            {
                var teams = new List<SparkTeamViewModel>();

                foreach (var project in SparkTeamTools.GetTeams())
                {
                    var teamViewModel = new SparkTeamViewModel(this, project);
                    // Each project's Load runs here on the worker thread, before the list reaches
                    // the UI.
                    teamViewModel.Load();
                    teams.Add(teamViewModel);
                }

                return teams;
            })
            .ContinueWith(result =>
            {
                try
                {
                    // Because InvokeAsync is not awaited, the finally block can clear IsWorking
                    // before the list is filled.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Reading result.Result would rethrow if loading failed.
                        if (result.Status != TaskStatus.RanToCompletion)
                        {
                            SetResultText("Attempt to refresh projects was not successful.", true);
                            return;
                        }

                        // Replaces the whole list, so projects removed on the server disappear
                        // from the view.
                        Teams.Clear();

                        foreach (var team in result.Result)
                        {
                            Teams.Add(team);
                        }

                        SetResultText("Project Refreshed", false);
                    });
                }
                finally
                {
                    IsWorking = false;
                }
            });

        }

        /// <summary>
        /// Sets the error display used for error messages.
        /// </summary>
        /// <param name="text"> the text to show the user</param>
        /// <param name="isError">true if the result was an error.</param>
        public void SetResultText(string? text, bool isError)
        {
            // IsError is set before ResultText, so any binding that reacts to the text change
            // already sees the matching error state.
            IsError = isError;
            ResultText = text;
        }

        public void UpdateProperties()
        {
            // Raises a change for SelectedTeam without replacing it, so bindings re-read values on
            // the same project object.
            OnPropertyChanged(nameof(SelectedTeam));
        }
    }
}
