/*
 * Keeps a list of device connection entries, saves it as JSON in the settings folder, and runs
 * long jobs against the selected entry: SSH key lock and unlock, developer prep, factory prep,
 * application install and firmware flashing. The list's collection and item change events keep the
 * file in step with edits. Most jobs share one shape: an optional confirm dialog, a cleared
 * console, StartProcess, work inside Task.Run, then a ContinueWith that turns the task status into
 * the text passed to FinishProcess. The cancellable jobs share the tokenSource field, which Cancel
 * signals.
 */
using Tallelor.CustomerTools.ViewModel;
using Tallelor.CustomerTools.Views;
using Tallelor.Installer;
using Tallelor.Services;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// Prep, FactoryPrep and FlashBSP pass this instance to StartProcess, while the SSH, unlock and
    /// install jobs pass null.
    /// </summary>
    class ConnectionsViewModel : ChildViewModelBase<MainViewModel>, ICanCancel, IToolViewModel
    {
        /// <summary>
        /// Replaced by Prep, FactoryPrep and FlashBSP at their start. Its token goes to
        /// RunCommandLineProcess and to the firmware download, so Cancel only reaches the most
        /// recently started of these jobs.
        /// </summary>
        CancellationTokenSource tokenSource;
        private bool showFactoryPrep = false;
		private bool canFactoryPrep = false;
		/// <summary>
		/// Backing field of EditConfigurationInfo. Several background jobs read this field
		/// directly, so they act on whichever entry is selected when they run.
		/// </summary>
		private ConnectionInfo editInfo;
        /// <summary>
        /// Filled by ShowFactoryPrepData and serialized by FactoryPrep. Until ShowFactoryPrepData
        /// has succeeded, these fields hold null.
        /// </summary>
        private SparkConnectionInfo factoryPrepInfo;
        private ManufacturingInfo factoryInfo;
        DependenciesCheckViewModel deps;
		public DependenciesCheckViewModel Deps { get => deps; set { deps = value; OnPropertyChanged(nameof(Deps)); } }
		public bool ShowFactoryPrep { get => showFactoryPrep; set { showFactoryPrep = value; OnPropertyChanged(nameof(ShowFactoryPrep)); } }
		public ManufacturingInfo FactoryInfo { get => factoryInfo; set { factoryInfo = value; OnPropertyChanged(nameof(FactoryInfo)); } }
		public SparkConnectionInfo FactoryPrepConnectionInfo { get => factoryPrepInfo; set { factoryPrepInfo = value; OnPropertyChanged(nameof(FactoryPrepConnectionInfo)); } }
		public bool CanFactoryPrep { get => canFactoryPrep; set { canFactoryPrep = value; OnPropertyChanged(nameof(CanFactoryPrep)); } }
		/// <summary>
		/// Recomputed from HardwareInfo on every read.
		/// </summary>
		public List<string> PlatformDescriptions => HardwareInfo.GetHardwareInfoDescriptions();
        public ObservableCollection<ConnectionInfo> ConnectionList { get; set; } = new ObservableCollection<ConnectionInfo>();
        /// <summary>
        /// Selecting an entry runs the dependency check for the local platform against the entry's
        /// family. A null value, as when RemoveItem empties the list, skips the check.
        /// </summary>
        public ConnectionInfo EditConfigurationInfo {
            get => editInfo; 
            set { 
                editInfo = value; OnPropertyChanged(nameof(EditConfigurationInfo));
                if (value != null)
                    Deps.CheckDependencies(SystemInfo.CurrentPlatform, value.PlatformFamily);
            } 
        }

        int downloadPercent;
        string percentStatus;
        public int DownloadPercent { get => downloadPercent; set { downloadPercent = value; OnPropertyChanged(nameof(DownloadPercent)); } }
        public MainViewModel MainViewModel => ParentViewModel;
        public string PercentStatus { get => percentStatus; set { percentStatus = value; OnPropertyChanged(nameof(PercentStatus)); } }
        internal ActiveConnectionViewModel ActiveConnection => ParentViewModel.ActiveConnection;
        /// <summary>
        /// Deps is created first because the EditConfigurationInfo setter calls it. The handler is
        /// attached before loading, so each entry that LoadConnectionInfo adds gets its
        /// PropertyChanged hook through the Add event.
        /// </summary>
        public ConnectionsViewModel(MainViewModel customerToolsViewModel) : base(customerToolsViewModel)
        {
            Deps = new DependenciesCheckViewModel(customerToolsViewModel);
            ConnectionList.CollectionChanged += Connections_CollectionChanged;
            LoadConnectionInfo();
        }

        /// <summary>
        /// On Add, the handler only hooks each new item's PropertyChanged and does not save, so
        /// loading and AddItem do not rewrite the file. On Remove, it unhooks the items and saves
        /// the shortened list. Other actions, such as Reset, are ignored.
        /// </summary>
        private void Connections_CollectionChanged(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == global::System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var ni in e.NewItems)
                    ((ConnectionInfo)ni).PropertyChanged += ConnectionInfo_PropertyChanged;
            }
            if (e.Action == global::System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (var ni in e.OldItems)
                    ((ConnectionInfo)ni).PropertyChanged -= ConnectionInfo_PropertyChanged;
                SaveConnectionInfo();
            }
        }
        /// <summary>
        /// Any property change on any entry rewrites the whole file. It also re-raises
        /// ActiveConnection so bindings that read through the parent refresh.
        /// </summary>
        private void ConnectionInfo_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            SaveConnectionInfo();
            OnPropertyChanged(nameof(ActiveConnection));
        }

        #region Connections
        /// <summary>
        /// Copies each deserialized entry into a new ConnectionInfo built with this view model, and
        /// only the fields listed here carry over. Every exception is swallowed. If one is thrown
        /// partway through the loop, the entries already added stay, and the defaults below are
        /// used only when none were added.
        /// </summary>
        private void LoadConnectionInfo()
        {
            try
            {
                // If the file holds null, the foreach throws and the catch treats it like a
                // missing file.
                var connectionList = JsonUtility.Deserialize<List<ConnectionInfo>>(File.ReadAllText(ConnectionFilePath()));
                foreach (var info in connectionList)
                {
                    var newInfo = new ConnectionInfo(this)
                    {
                        Description = info.Description,
                        PlatformQualifier = info.PlatformQualifier,
                        PlatformFamily = info.PlatformFamily,
                        HostName = info.HostName,
                        SystemServicePort = info.SystemServicePort,
                        PrivateKeyFile = info.PrivateKeyFile,
                        TeamID = info.TeamID,
                        UserName = info.UserName,
                        TeamKey = info.TeamKey
                    };
                    // Raises Add, which hooks the entry's PropertyChanged but does not save.
                    ConnectionList.Add(newInfo);
                }
            }
            catch (Exception) { }

            // Reached on first run and also when the file could not be read, in which case the
            // defaults are used but the file that was there is kept.
            if (ConnectionList.Count == 0)
            {
                // Properties are set in the initializer before Add, so no change handler is
                // attached yet and building the defaults does not trigger saves.
                ConnectionList.Add(new ConnectionInfo(this) { Description = "OpenView", HostName = "192.168.7.1", PlatformFamily = PlatformFamily.OpenViewLinux, PlatformQualifier = "S50", SystemServicePort = 5001, UserName = "root" });
                ConnectionList.Add(new ConnectionInfo(this) { Description = "This Machine", HostName = "localhost", SystemServicePort = 5001, UserName = "root" });
                if (!File.Exists(ConnectionFilePath()))
                    SaveConnectionInfo();
            }
            // The first entry becomes the active connection. With the defaults, that is the
            // OpenView entry. With an empty list, it is null.
            ParentViewModel.ActiveConnection.Connection = ConnectionList.FirstOrDefault();
        }

        /// <summary>
        /// Writes a snapshot of the whole list, replacing the file. Nothing here catches I/O
        /// errors, so they surface in whichever handler or job called it.
        /// </summary>
        private void SaveConnectionInfo()
        {
            var infoToSave = ConnectionList.ToArray();
            var infoJson = JsonUtility.Serialize(infoToSave);
            File.WriteAllText(ConnectionFilePath(), infoJson);
        }
        string ConnectionFilePath()
        {
            return CustomerToolPaths.GetSettingsPath("ConnectionList.json");
        }
        /// <summary>
        /// Acts as a toggle. If the connections view is the root popup, the popup is closed.
        /// Otherwise any popup is dismissed and a new view bound to this instance is shown. In both
        /// branches, the FactoryPrep authorization is re-read and the selection is reset to the
        /// first entry.
        /// </summary>
        internal void OpenSettings()
        {
            if (ParentViewModel.Popup.RootPopup is Views.ConnectionsView )
                ParentViewModel.Popup.DismissPopup(null);
            else
            {
                ParentViewModel.Popup.DismissPopup(null);
                ParentViewModel.Popup.ShowPopup(new Views.ConnectionsView() { DataContext = this });
            }
            CanFactoryPrep = SparkTeamClient.SharedSparkClient.IsAuthorizedForFeature("FactoryPrep");
            EditConfigurationInfo = ConnectionList.FirstOrDefault();
        }
        /// <summary>
        /// With a team selected, it uses the selected key, creating it as a development key first
        /// when it is not local. Without a team, it creates a key file named after the entry's
        /// description. It then records the private key path and saves the list, adds an SSH config
        /// entry and pushes the public key.
        /// </summary>
        internal async void SecureDevice()
        {
            bool continueWork = await ParentViewModel.Dialog.ShowDialog("Lock Display", "Lock the device will enable SSH Connections via RSA Keys and Disable Password Based Logins.  Are you sure you wish to Lock this device?", "Yes", "Cancel");
            if (!continueWork) return;

            ParentViewModel.Console.ClearConsole();
            ParentViewModel.Console.AddConsoleLine("Beginning Device Lock Process");

            Progress<string> progress = new Progress<string>(info =>
            {
                ParentViewModel.Console.AddConsoleLine(info);
            });

            ParentViewModel.StartProcess(null);
            await Task.Run<string>(() =>
            {
                var keyName = string.Empty;
                KeyFileInfo keyFile = null;

                if (EditConfigurationInfo.SelectedTeam != null)
                {
                    // This early return becomes the text shown by FinishProcess, because the task
                    // still runs to completion.
                    if (EditConfigurationInfo.SelectedKey == null ) return "Please select a 'Key' to use when securing a 'Team' display.   \r\nIf no keys are availalble, you can create one in the Team Setup Window.";

                    // The key is known to be non-null here, so this runs exactly when the key is
                    // not local.
                    if (EditConfigurationInfo.SelectedKey == null || !EditConfigurationInfo.SelectedKey.IsLocal)
                        SparkTeamTools.CreateDevelopmentKey(EditConfigurationInfo.SelectedTeam.Model, EditConfigurationInfo.SelectedKey.DeviceKeyName);

                    keyFile = RemoteLinuxTools.GetKeyFileNames(EditConfigurationInfo.SelectedKey.DeviceKeyName);
                    keyName = EditConfigurationInfo.SelectedKey.DeviceKeyName;
                }
                else
                {
                    keyName = EditConfigurationInfo.Description;
                    keyFile = RemoteLinuxTools.CreateKeyFile(EditConfigurationInfo.Description);
                }
                // Stored and saved before the SSH steps, so the path stays on the entry even if a
                // later step throws.
                EditConfigurationInfo.PrivateKeyFile = keyFile.PrivateKeyPath;
                SaveConnectionInfo();
                RemoteLinuxTools.AddToSshConfiguration(keyFile, keyName, EditConfigurationInfo.HostName, editInfo.UserName);
                var result = RemoteLinuxTools.AddSshPublicKey(EditConfigurationInfo, keyFile, null);
                return  $"Keys Available for Login {EditConfigurationInfo.UserName}@{keyFile.Name}";

            }).ContinueWith(result =>
            {
                string finishString = string.Empty;
                // A faulted or cancelled task ends with a generic message, plus the task's
                // AggregateException message when there is one. On success, the returned string is
                // shown.
                if (result.Status != TaskStatus.RanToCompletion)
                {
                    finishString = $"Process was cancelled or an error occured";
                    if (result.Exception != null)
                        finishString += "\r\n" + result.Exception?.Message;
                }
                else
                    finishString = result.Result;
                ParentViewModel.FinishProcess(finishString);
            });

        }
        /// <summary>
        /// Asks RemoteLinuxTools to unlock using the selected entry and ignores its return value.
        /// The success text is fixed.
        /// </summary>
        internal async void UnSecureDevice()
        {
            bool continueWork = await ParentViewModel.Dialog.ShowDialog("Unlock Display", "This process will leave any keys in place but allow standard logins.  Are you sure you wish to unlock this device?", "Yes", "Cancel");
            if (!continueWork) return;

            ParentViewModel.Console.ClearConsole();
            ParentViewModel.Console.AddConsoleLine("Beginning Device Unlock Process");

            Progress<string> progress = new Progress<string>(info =>
            {
                ParentViewModel.Console.AddConsoleLine(info);
            });

            ParentViewModel.StartProcess(null);
            await Task.Run<string>(() =>
            {
                var result = RemoteLinuxTools.UnlockDevice(EditConfigurationInfo, null);
                return $"Device Unlocked.";
            }).ContinueWith(result =>
            {
                string finishString = string.Empty;
                if (result.Status != TaskStatus.RanToCompletion)
                {
                    finishString = $"Process was cancelled or an error occured";
                    if (result.Exception != null)
                        finishString += "\r\n" + result.Exception?.Message;
                }
                else
                    finishString = result.Result;
                ParentViewModel.FinishProcess(finishString);
            });

        }

        /// <summary>
        /// Passes the selected entry and a Spark connection, made from the current authorization
        /// and the login's URL, to a separate command-line run through two temp JSON files. The
        /// files are deleted once RunCommandLineProcess returns.
        /// </summary>
        internal async void Prep()
        {
            bool continuePrep = await ParentViewModel.Dialog.ShowDialog("Prep Display", "Are you sure you want to Prep the Selected Display?", "Yes", "Cancel");
            if (!continuePrep) return;
            ParentViewModel.Console.ClearConsole();
            ParentViewModel.Console.AddConsoleLine("Beginning Developer Prep Process");

            Progress<CommandLineProgressInfo> progress = new Progress<CommandLineProgressInfo>
            (info => {
                if (info.IsWriteLine)
                    ParentViewModel.Console.AddConsoleLine(info.Message);
                else
                    ParentViewModel.Console.AddConsoleText( info.Message,false);
                } );

            tokenSource = new CancellationTokenSource();

            ParentViewModel.StartProcess(this);
            await Task.Run(() =>
            {
                var connInfo = new SparkConnectionInfo()
                {
                    CurrentAuthorization = SparkTeamClient.SharedSparkClient.CurrentAuthorization,
                    Url = ParentViewModel.SparkLogin.SparkUrl
                };

                var infoData = JsonUtility.Serialize(editInfo);
                var infoFile = Path.GetTempFileName();
                File.WriteAllText(infoFile, infoData);

                var sparkData = JsonUtility.Serialize(connInfo);
                var sparkFile = Path.GetTempFileName();

                File.WriteAllText(sparkFile, sparkData);
                // The paths are quoted so temp paths containing spaces stay single arguments.
                ParentViewModel.RunCommandLineProcess($"--Prep \"{infoFile}\" \"{sparkFile}\"",null, progress, tokenSource.Token);

                File.Delete(sparkFile);
                File.Delete(infoFile);
            }).ContinueWith(result =>
            {
                string finishString = string.Empty;
                // On success, finishString stays empty, so FinishProcess gets an empty string.
                if (result.Status != TaskStatus.RanToCompletion)
                    finishString = $"Process was cancelled or an error occured" ;
                ParentViewModel.FinishProcess(finishString);
            });
        }
        /// <summary>
        /// Reads the device's serial number over SSH, asks the Spark client for the factory record
        /// of that serial and hardware family, then fills FactoryInfo and FactoryPrepConnectionInfo
        /// and shows the factory prep panel. It does not use StartProcess or the console.
        /// </summary>
        internal async void ShowFactoryPrepData()
        {
            await Task.Run(() =>
            {

                // The family sent to the lookup comes from this HardwareInfo, resolved from the
                // entry's stored family and qualifier.
                var hardwareInfo = HardwareInfo.GetHardwareInfo(editInfo.PlatformFamily, editInfo.PlatformQualifier);
                var client = RemoteLinuxTools.CreateSshClient(editInfo, false);

                var cmd = client.RunCommand("cat /sys/firmware/devicetree/base/serial-number");
                // Device-tree string properties end in NUL bytes, which are stripped so the serial
                // compares as plain text.
                var serialString = cmd.Result.Replace("\0", "");

                return SparkTeamClient.SharedSparkClient.GetFactoryInfo(hardwareInfo.PlatformFamily.ToString(), serialString);
            }).ContinueWith(result =>
            {
                // If the lookup failed, result.Result throws; the error is shown instead of the
                // panel, so the previous unit's numbers are not offered for this one.
                try
                {
                    FactoryInfo = new ManufacturingInfo()
                    {
                        MacAddress = result.Result.MacAddress,
                        PartNumber = result.Result.PartNumber,
                        SerialNumber = result.Result.SerialNumber
                    };
                    FactoryPrepConnectionInfo = new SparkConnectionInfo()
                    {
                        Url = ParentViewModel.SparkLogin.SparkUrl,
                        Login = ParentViewModel.SparkLogin.LoginName
                    };
                }
                catch (Exception ex)
                {
                    // The dialog is not awaited, and ShowFactoryPrep stays false because of the
                    // return.
                    ParentViewModel.Dialog.ShowDialog("Factory Prep Error", ex.InnerException?.Message ?? ex.Message, "Ok");
                    return;
                }
                ShowFactoryPrep = true;
            });
        }
        /// <summary>
        /// Only hides the panel. FactoryInfo and FactoryPrepConnectionInfo keep their values for a
        /// later FactoryPrep.
        /// </summary>
        internal void CancelFactoryPrep()
        {
            ShowFactoryPrep = false;
        }

        /// <summary>
        /// Relies on ShowFactoryPrepData having filled factoryPrepInfo and factoryInfo. It writes
        /// the selected entry, the Spark URL and login, and the manufacturing record to three temp
        /// files for a --FactoryPrep run, which deletes them afterwards.
        /// </summary>
        internal async void FactoryPrep()
        {
            // The panel is hidden before the confirm dialog, so cancelling the dialog also closes
            // it.
            ShowFactoryPrep = false;
            bool continuePrep = await ParentViewModel.Dialog.ShowDialog("Prep Display", "Are you sure you want to Prep the Selected Display?", "Yes", "Cancel");
            if (!continuePrep) return;
            ParentViewModel.Console.ClearConsole();
            ParentViewModel.Console.AddConsoleLine("Beginning Developer Prep Process");

            Progress<CommandLineProgressInfo> progress = new Progress<CommandLineProgressInfo>
            (info => {
                if (info.IsWriteLine)
                    ParentViewModel.Console.AddConsoleLine(info.Message);
                else
                    ParentViewModel.Console.AddConsoleText(info.Message, false);
            });

            tokenSource = new CancellationTokenSource();

            ParentViewModel.StartProcess(this);
            await Task.Run(() =>
            {
                var infoData = JsonUtility.Serialize(editInfo);
                var infoFile = Path.GetTempFileName();
                File.WriteAllText(infoFile, infoData);

                var sparkData = JsonUtility.Serialize(factoryPrepInfo);
                var sparkFile = Path.GetTempFileName();
                File.WriteAllText(sparkFile, sparkData);

                var manData = JsonUtility.Serialize(factoryInfo);
                var manFile = Path.GetTempFileName();

                File.WriteAllText(manFile, manData);
                ParentViewModel.RunCommandLineProcess($"--FactoryPrep \"{infoFile}\" \"{sparkFile}\" \"{manFile}\"", null, progress, tokenSource.Token);

                File.Delete(sparkFile);
                File.Delete(infoFile);
                File.Delete(manFile);
            }).ContinueWith(result =>
            {
                string finishString = string.Empty;
                if (result.Status != TaskStatus.RanToCompletion)
                    finishString = $"Process was cancelled or an error occured";
                ParentViewModel.FinishProcess(finishString);
            });
        }
        /// <summary>
        /// Requires the active connection to report installer mode and a file picked with the
        /// encrypted package extension, where null means the picker was cancelled. The upload then
        /// runs off the UI thread.
        /// </summary>
        internal async void InstallApplication()
        {
            ParentViewModel.Console.ClearConsole();
            if (!ParentViewModel.ActiveConnection.IsInstaller)
            {
                ParentViewModel.Dialog.ShowDialog("Connection Error", "No connection available or target is running an application currently", "Ok");
                ParentViewModel.Console.AddConsoleLine($"The target is currently running an application.");
                ParentViewModel.Console.AddConsoleLine($"You must exit the running application to return to the installer.");
                ParentViewModel.Console.AddConsoleLine($" Hint: Hit the 'Stop Application' Button on the bottom right.");
                return;
            }

            var applicationFile = await ParentViewModel.FileLocatorAsync("Pick Application File",
                PackageType.opvEncrypted.GetFileExtension(false), PackageType.opvEncrypted.GetFileExtension(false), "");

            if (applicationFile == null)
            {
                ParentViewModel.Dialog.ShowDialog("Install Error", "No application file selected", "Ok");
                return;
            }
            ParentViewModel.Console.AddConsoleLine("Beginning Application Load to display");

            // Upload progress is written through AddConsoleText with true, unlike the command-line
            // jobs, which pass false.
            Progress<FileTransmitProgressInfo> progressString = new Progress<FileTransmitProgressInfo>(info =>
            {
                ParentViewModel.Console.AddConsoleText(info.Message,true);
            });

            ParentViewModel.StartProcess(null);

            await Task.Run(() =>
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                var hardwareInfo = ParentViewModel.ActiveConnection.GetHardwareInformation();
                var platformFamily = hardwareInfo.PlatformFamily;
                var targetFamily = EditConfigurationInfo.PlatformFamily;

                // The family reported by the live connection must equal the selected entry's
                // family. Otherwise the job finishes with this message and nothing is uploaded.
                if (platformFamily != targetFamily )
                {
                    return $"The selected package type '{platformFamily}' does not match the connected hardware '{targetFamily}'";
                }
                
                using (FileStream fs = new global::System.IO.FileStream(applicationFile, FileMode.Open, FileAccess.Read))
                {
                    // GetResult blocks this pool thread until the upload ends and rethrows its
                    // exception directly, which faults the outer task. The stream is disposed only
                    // after the upload has finished.
                    var task = ParentViewModel.ActiveConnection.LoadApplicationAsync(fs, true, progressString);
                    task.GetAwaiter().GetResult();
                }

                stopwatch.Stop();
                return "Package Load Completed";

            }).ContinueWith(result =>
            {
                // Result is read only when the upload ran to completion; a fault is reported by
                // FinishProcess like the other jobs.
                ParentViewModel.FinishProcess(result.Status == TaskStatus.RanToCompletion ? result.Result : $"Process was cancelled or an error occured\r\n{result.Exception?.Message}");
            });

        }

        /// <summary>
        /// The new entry uses the local platform and becomes the selection, which runs the
        /// dependency check. Because Add does not save, it reaches the file only after one of its
        /// properties changes or another save happens.
        /// </summary>
        internal void AddItem() 
        {
            var newInfo = new ConnectionInfo(this) { PlatformFamily = SystemInfo.CurrentPlatform, PlatformQualifier="Desktop", Description = "New Item", HostName = "localhost", SystemServicePort = 5001, UserName = "root" };
            ConnectionList.Add(newInfo);
            EditConfigurationInfo = newInfo;
        }
        /// <summary>
        /// After confirmation, Remove raises the event that saves the list, and the selection moves
        /// to the first remaining entry or null. If nothing is selected, Remove finds nothing and
        /// nothing is saved.
        /// </summary>
        internal async void RemoveItem() {
            bool continueRemove = await ParentViewModel.Dialog.ShowDialog("Remove?", "Are you sure you want remove the selected Display Configuration?", "Yes", "Cancel");
            if (!continueRemove) return;

            ConnectionList.Remove(EditConfigurationInfo);
            EditConfigurationInfo = ConnectionList.FirstOrDefault();
        }
        /// <summary>
        /// Re-raises the change notification without calling the setter, so bindings refresh but
        /// the dependency check does not run again.
        /// </summary>
        internal void ConfigurationSelected() 
        { 
            OnPropertyChanged(nameof(EditConfigurationInfo)); 
        }
        #endregion
        internal void ClosePopup()
        {
            ParentViewModel.Popup.DismissPopup(null);
        }
        public void Cancel()
        {
            tokenSource.Cancel();
        }
        /// <summary>
        /// Runs without a confirm dialog. It makes sure the tool list is loaded, finds the first
        /// firmware tool for the selected entry's family, downloads it if needed and installs it,
        /// blocking on each step inside the background task.
        /// </summary>
        internal async void FlashBSP()
        {
            tokenSource = new CancellationTokenSource();
            ParentViewModel.Console.ClearConsole();
            ParentViewModel.Console.AddConsoleLine("Beginning Developer Prep Process");

            Progress<CommandLineProgressInfo> progress = new Progress<CommandLineProgressInfo>
            (info => {
                if (info.IsWriteLine)
                    ParentViewModel.Console.AddConsoleLine(info.Message);
                else
                    ParentViewModel.Console.AddConsoleText(info.Message, false);
            });

            tokenSource = new CancellationTokenSource();

            ParentViewModel.StartProcess(this);
            await Task.Run(() =>
            {
                if (!ParentViewModel.Plugins.ToolListDownloaded)
                {
                    ParentViewModel.Console.AddConsoleLine("Downloading Tool List.");
                    ParentViewModel.Plugins.LoadItems(true);
                    // The found tools are added on the UI thread; this waits until they are.
                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() => { }, Avalonia.Threading.DispatcherPriority.Background);
                }
                var family = ParentViewModel.Connections.EditConfigurationInfo.PlatformFamily;

                var platformInfo = ParentViewModel.Plugins.PlatformInfo.FirstOrDefault(x=>x.TargetPlatform == family);
                var fwTool = platformInfo?.Downloads.FirstOrDefault(x => x is PlatformFirmwareTool);

                // With no tool found, it only logs. The task still runs to completion, so
                // FinishProcess receives an empty string.
                if( fwTool == null)
                    ParentViewModel.Console.AddConsoleLine($"A Distribution Installer is not available for Target Platform {family}"); 
                else if(fwTool is PlatformFirmwareTool pfw)
                {
                    if (!pfw.IsDownloaded)
                    {
                        ParentViewModel.Console.AddConsoleLine($"Downloading Firmware Package - {pfw.Name}");
                        var downloadTask = pfw.DownloadTool(this, tokenSource.Token);
                        // Wait rethrows a failed or cancelled download as an AggregateException,
                        // which faults the outer task, so the continuation reports the generic
                        // message and the install step is skipped.
                        downloadTask.Wait();
                    }

                    var installTask = pfw.InstallTool(this);
                    installTask.Wait();
                }

            }).ContinueWith(result =>
            {
                string finishString = string.Empty;
                if (result.Status != TaskStatus.RanToCompletion)
                    finishString = $"Process was cancelled or an error occured";
                ParentViewModel.FinishProcess(finishString);
            });
        }
    }
}
