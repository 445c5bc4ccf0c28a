/*
 * Runs the Spark actions for the package selected in the parent view model: choosing a team,
 * creating an application ID, provisioning a connected display and uploading the generated
 * package. A team counts as selected when its TeamID string equals the package's application ID,
 * so the team choice and that ID are one stored value. Each action checks its preconditions in
 * order and writes the first failure to the parent's console. Long calls run on a thread-pool
 * task, with progress lines posted through Progress<string> and FinishProcess through the Avalonia
 * UI dispatcher. Uploading takes two steps: UploadToSpark fills UploadInfo and shows a popup bound
 * to this object, and BeginUpload sends it.
 */
using Tallelor.Installer;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark;
using Tallelor.Utility;
using Avalonia.Svg.Skia;
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Tallelor.CustomerTools.Views;


namespace Tallelor.CustomerTools
{
    internal class SparkViewModel : ChildViewModelBase<MainViewModel>
    {
        /// <summary>
        /// Backing field for UploadInfo; UploadToSpark writes it directly after UpdateVersion,
        /// which raises no change notification.
        /// </summary>
        ReleaseDTO uploadInfo;
        public ReleaseDTO UploadInfo {
            get => uploadInfo;
            set
            {
                uploadInfo = value;
                OnPropertyChanged(nameof(UploadInfo));
            }
        }



        /// <summary>
        /// Derived, not stored: each read searches the team list for a TeamID equal to
        /// ApplicationId.ToString(), the lowercase hyphenated GUID form, by exact string
        /// comparison, so a TeamID in another case or format never matches and null is returned. It
        /// dereferences SelectedPackage, so callers check that first.
        /// </summary>
        public SparkTeamViewModel SelectedTeam { 
            get
            {
                return ParentViewModel.TeamsViewModel.Teams.FirstOrDefault(x => x.TeamID == ParentViewModel.SelectedPackage.PackageInfo.ApplicationId.ToString());

            }
            set
            {
                // A null team writes Guid.Empty, which ProvisionDisplay and UploadToSpark treat as
                // "no application ID". A TeamID that is not a GUID makes Guid.Parse throw.
                // A team list swapping the selected team's view model (LoadTeam after an upload)
                // makes bound combo boxes write null while no team matches: the ID is kept then.
                if (value == null && SelectedTeam == null)
                    return;
                ParentViewModel.SelectedPackage.PackageInfo.ApplicationId = value == null ? Guid.Empty : Guid.Parse(value.TeamID);
                OnPropertyChanged(nameof(SelectedTeam));
            }
        }

        public ObservableCollection<SparkTeamViewModel> TeamsList { get => ParentViewModel.TeamsViewModel.Teams; }
        /// <summary>
        /// Builds a new collection of subscribed teams on every read, so bindings only see changes
        /// when UpdateOTA raises the notification.
        /// </summary>
        public ObservableCollection<SparkTeamViewModel> OTATeamsList { get => new ObservableCollection<SparkTeamViewModel>(ParentViewModel.TeamsViewModel.Teams.Where(x => x.HasSubscription)); }
        /// <summary>
        /// True when at least one team has a subscription, counted on a freshly built list each
        /// read.
        /// </summary>
        public bool OTAEnabled { get => OTATeamsList.Count > 0;  }
        /// <summary>
        /// Goes through SelectedPackage.ApplicationId, whereas SelectedTeam and the precondition
        /// checks read SelectedPackage.PackageInfo.ApplicationId.
        /// </summary>
        public Guid ApplicationId { 
            get => ParentViewModel.SelectedPackage.ApplicationId; 
            set
            {
                ParentViewModel.SelectedPackage.ApplicationId = value;
                OnPropertyChanged(nameof(ApplicationId));
            } 
        }

        public SparkViewModel(MainViewModel parentViewModel) : base(parentViewModel)
        {
            
        }


        internal void UpdateApplicationID()
        {
            
            // A new random GUID on each call, set through the property so bindings are notified;
            // any earlier ID is replaced.
            ApplicationId = Guid.NewGuid();
        }

        internal void Cancel()
        {
            ParentViewModel.Popup.DismissPopup();
        }
        


        internal void ProvisionDisplay()
        {
            // Cleared first, so only this run's messages, including a failed check's message, are
            // shown.
            ParentViewModel.Console.ClearConsole();
            // The checks run in this order because the later ones dereference SelectedPackage;
            // only the first failing check is reported.
            if (ParentViewModel.SelectedPackage == null)
            {
                ParentViewModel.Console.AddConsoleLine("Please Select a Package to Provision Display");
                return;
            }
            if (ParentViewModel.SelectedPackage.PackageInfo.ApplicationId == Guid.Empty)
            {
                ParentViewModel.Console.AddConsoleLine("Please Create an Appliction ID for your Package.  This used to generate the Channel Subscription");
                return;
            }
            if (SelectedTeam == null)
            {
                ParentViewModel.Console.AddConsoleLine("Please Select a Team for this Device.  The App and Device will be added to this Team");
                return;
            }
            // Only provisioning needs a live display connection; UploadToSpark does not check it.
            if(!ParentViewModel.ActiveConnection.IsConnected)
            {
                ParentViewModel.Console.AddConsoleLine("Display is not connected.  Please connect to provision display in Spark");
                return;
            }
            
            // Progress<string> captures the synchronization context at construction, so reports
            // from the pool thread are posted back to the context this method ran on, where the
            // console is updated.
            var progress = new Progress<string>(info =>
            {
                ParentViewModel.Console.AddConsoleLine(info);
            });
            // The process is marked started before the task is queued; the continuation below ends
            // it with FinishProcess on every outcome.
            ParentViewModel.StartProcess(null);

            Task.Run(() =>
            {
                
                // Built on the pool thread, so it uses the package and team as they are when the
                // task runs.
                SparkSubscriptionRequest subscriptionRequest = new SparkSubscriptionRequest()
                {
                    PackageName = ParentViewModel.SelectedPackage.PackageInfo.PackageName,
                    ApplicationId = ParentViewModel.SelectedPackage.ApplicationId.ToString(),
                    TeamId = SelectedTeam.Model.TeamID.ToString()
                };
                var connection = new SparkConnectionInfo()
                {
                    Url = ParentViewModel.SparkLogin.SparkUrl
                };

                return Tallelor.Spark.SparkCustomerTools.ProvisionDisplayInSpark(ParentViewModel.ActiveConnection.Connection, connection, subscriptionRequest, progress);

            }).ContinueWith(result =>
            {
                 // ContinueWith runs on a pool thread whether the task succeeded, faulted or was
                 // cancelled, so console and process state are updated through the UI dispatcher.
                 Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                 {
                     
                     if(result.Status != TaskStatus.RanToCompletion)
                             ParentViewModel.Console.AddConsoleLine("Process was cancelled or an error occured");
                    ParentViewModel.FinishProcess("");
                 });
            });
        }

        /// <summary>
        /// async void: exceptions from UpdateVersion are not returned to the caller, so they are
        /// written to the console like the other problems. The user must fix each reported problem
        /// and start again.
        /// </summary>
        internal async void UploadToSpark()
        {
            // The same ordered checks as ProvisionDisplay without the connection check; the
            // console is not cleared, so messages add to earlier output.
            if (ParentViewModel.SelectedPackage == null)
            {
                ParentViewModel.Console.AddConsoleLine("Please Select a Package to Upload");
                return;
            }
            if (ParentViewModel.SelectedPackage.PackageInfo.ApplicationId == Guid.Empty)
            {
                ParentViewModel.Console.AddConsoleLine("Please Create an Appliction ID for your Package.  This will be used for the Channel Name of your Container");
                return;
            }
            if (SelectedTeam == null)
            {
                ParentViewModel.Console.AddConsoleLine("Please Select a Team for this Package.  The App will be uploaded to this Team");
                return;
            }
                       
            // Defaults for a release: version 1.0, application container, experimental track, with
            // names taken from the selected package.
            UploadInfo = new ReleaseDTO()
            {
                ContainerVersion = "1.0",                    
                ContainerType = SparkContainerType.Application,
                TrackType = SparkTrackType.Experimental,
                ReleaseName = ParentViewModel.SelectedPackage.PackageName,
                ChannelName = ParentViewModel.SelectedPackage.SparkChannelName,
            };
            // The finally resets IsWorking after UpdateVersion on success and on the exception
            // path with its early return.
            ParentViewModel.IsWorking = true;
            try
            {
                // The returned object replaces the one just built; later lines reach it through
                // UploadInfo.
                uploadInfo = await UpdateVersion(uploadInfo);
            }
            catch (Exception ex)
            {
                ParentViewModel.Console.AddConsoleLine(ex.Message);
                return;
            }
            finally
            {
                ParentViewModel.IsWorking = false;
            }
            // Contents holds exactly one entry with only the file name: a path ending in
            // \out\App.pkg gives App.pkg.
            var outputFilePath = ParentViewModel.SelectedPackage.PackageInfo.GetOutputFullPath();
            var outputFileName = Path.GetFileName(outputFilePath);
            UploadInfo.Contents = new ReleaseFileCollection{ new ReleaseFileDTO() { Path = outputFileName} };
            // Checked after Contents is set, so a missing file leaves UploadInfo filled but shows
            // no popup.
            if (!File.Exists(outputFilePath))
            {
                ParentViewModel.Console.AddConsoleLine("Please Generate the Package Before Uploading to Spark");
                return;
            }
            // The popup is bound to this view model, so it shows the same UploadInfo that
            // BeginUpload sends.
            ParentViewModel.Popup.ShowPopup(new SparkUploadView() { DataContext = this });
        }
        /// <summary>
        /// Second upload step: reads UploadInfo and SelectedTeam without checks, so UploadToSpark
        /// must have filled them first.
        /// </summary>
        internal void BeginUpload()
        {
            
            ParentViewModel.Console.ClearConsole();
            var progress = new Progress<string>(info =>
            {
                ParentViewModel.Console.AddConsoleLine(info);
            });
            ParentViewModel.Console.AddConsoleLine($"Preparing Upload Package for {UploadInfo.ReleaseName}-{UploadInfo.ContainerVersion}");
            ParentViewModel.StartProcess(null);
            // The popup closes before the work starts, so output appears in the console while the
            // upload runs.
            ParentViewModel.Popup.DismissPopup();
            Task.Run(() =>
            {
                // If this throws, LoadTeam is skipped and the task ends Faulted, which the
                // continuation reports.
                SparkCustomerTools.UploadToSpark(ParentViewModel.SelectedPackage.PackageInfo, UploadInfo, SelectedTeam.Model, progress);
                // SelectedTeam is looked up again here by application ID, then that team is
                // reloaded.
                SelectedTeam.LoadTeam();
            
            }).ContinueWith(result =>
            {
                 Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                 {
                     if (result.Status != TaskStatus.RanToCompletion)
                             ParentViewModel.Console.AddConsoleLine("Process was cancelled or an error occured");
                    ParentViewModel.FinishProcess("");
                 });
            });
        }


        /// <summary>
        /// Runs the blocking SparkCustomerTools.UpdateVersion on the thread pool; its exceptions
        /// reach the caller through await. The parameter shadows the field of the same name, and
        /// the lambda uses the parameter.
        /// </summary>
        internal async Task<ReleaseDTO> UpdateVersion(ReleaseDTO uploadInfo)
        {
            return await Task.Run(() =>
            {
                 return SparkCustomerTools.UpdateVersion(ParentViewModel.SelectedPackage.PackageInfo, SelectedTeam.Model, uploadInfo);
            });
        }

        /// <summary>
        /// Call after team subscriptions change: both OTA properties are recomputed only when
        /// bindings re-read them on these notifications.
        /// </summary>
        public void UpdateOTA()
        {
            OnPropertyChanged(nameof(OTATeamsList));
            OnPropertyChanged(nameof(OTAEnabled));
        }
    }
}
