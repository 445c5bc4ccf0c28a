/*
 * Edits one CAN port's calibration for a package. The port index given to the constructor selects
 * an entry in the package's calibration-file map, and that entry holds a path relative to the
 * package info file's folder. The file is loaded into a CanClientCalibration object, and its nodes
 * and messages are wrapped in view models in two observable collections sorted by Id. A file can
 * be picked, generated from a DBC file by running the command-line process off the UI thread, or
 * removed, and Save writes the calibration object back as JSON. Interface and baud rate pass
 * straight through to the current calibration object, so each place that replaces that object
 * raises their change notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tallelor.Installer;
using Tallelor.Services.Can;
using Tallelor.Utility;
using Avalonia.Threading;

namespace Tallelor.CustomerTools
{
    internal class CanSetupViewModel : ViewModelBase
    {
        /// <summary>
        /// Passes through to the current calibration object. When LoadCANConfiguration or
        /// RemoveConfiguration swaps that object, those methods raise this notification and the
        /// BaudRate notification themselves.
        /// </summary>
        public CanInterface CanInterface
        {
            get => CanClientCalibration.CanInterface;
            set
            {
                CanClientCalibration.CanInterface = value;
                OnPropertyChanged();
            }
        }

        public CanBaudRate BaudRate
        {
            get => CanClientCalibration.BaudRate;
            set
            {
                CanClientCalibration.BaudRate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reads and writes this port's entry in the package's calibration-file map, keyed by
        /// canIndex, and the getter gives null when the port has no entry. The value is relative to
        /// the package info file's folder.
        /// </summary>
        public string CalibrationPath
        {
            get => packageViewModel.PackageInfo.CanCalibrationFiles.GetValueOrDefault(canIndex);
            set
            {
                packageViewModel.PackageInfo.CanCalibrationFiles[canIndex] = value;
                OnPropertyChanged();
            }
        }

        private CanClientCalibration canClientCalibration = new();

        /// <summary>
        /// With canIndex 2 this is "can2", and LoadCANConfiguration writes the same form into the
        /// loaded calibration's CanPort.
        /// </summary>
        public string PortName => $"can{canIndex}";

        public CanInterface[] CanInterfaces { get; init; } = Enum.GetValues<CanInterface>();

        public CanBaudRate[] BaudRates { get; init; } = Enum.GetValues<CanBaudRate>();

        private ObservableCollection<NodeViewModel> nodes = new();

        private ObservableCollection<MessageViewModel> messages = new();

        private uint canIndex = 0;

        private MainViewModel parentViewModel;

        private PackageViewModel packageViewModel;

        /// <summary>
        /// 0 means the nodes tab, and AddItem and RemoveItem treat any other value as the messages
        /// tab.
        /// </summary>
        internal int SelectedTab { get; set; }

        public ObservableCollection<MessageViewModel> Messages
        {
            get => messages;
            set
            {
                messages = value;
                OnPropertyChanged();
            }
        }

        private MessageViewModel selectedMessage;

        public MessageViewModel SelectedMessage
        {
            get => selectedMessage;
            // Clears IsSelected on the old message before flagging the new one. As long as
            // selection changes go through this setter, only the held message is flagged, and
            // assigning null clears the selection.
            set
            {
                if (selectedMessage != null)
                    selectedMessage.IsSelected = false;

                selectedMessage = value;

                if (selectedMessage != null)
                    selectedMessage.IsSelected = true;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<NodeViewModel> Nodes
        {
            get => nodes;
            set
            {
                nodes = value;
                OnPropertyChanged();
            }
        }

        private NodeViewModel selectedNode;

        public NodeViewModel SelectedNode
        {
            get => selectedNode;
            // Same flag handling as SelectedMessage, applied to nodes.
            set
            {
                if (selectedNode != null)
                    selectedNode.IsSelected = false;

                selectedNode = value;

                if (selectedNode != null)
                    selectedNode.IsSelected = true;
                OnPropertyChanged();
            }
        }

        public CanClientCalibration CanClientCalibration { get => canClientCalibration; set => canClientCalibration = value; }

        public CanSetupViewModel(MainViewModel parentViewModel, PackageViewModel packageViewModel, uint canIndex)
        {
            this.parentViewModel = parentViewModel;
            this.packageViewModel = packageViewModel;
            this.canIndex = canIndex;
            // Loads the port's calibration at once, so the collections and pass-through properties
            // are filled before the view binds.
            LoadCANConfiguration();
        }

        internal async void SetConfigurationDirectory()
        {
            // The picker opens at the current file, or at the package info folder when
            // CalibrationPath is null, because null becomes an empty path segment.
            var currentPath = Path.Combine(Path.GetDirectoryName(this.packageViewModel.PackageInfoPath), CalibrationPath ?? "");
            SetConfiguration(await parentViewModel.FileLocatorAsync("Pick CAN Calibration", "cancalibration.json", "CAN Calibration", currentPath));
        }

        /// <summary>
        /// The file picked for this port, or null when the dialog was cancelled.
        /// </summary>
        internal void SetConfiguration(string path)
        {
            // A cancelled dialog (null) or a path that no longer exists leaves the current
            // calibration untouched.
            if (path != null && File.Exists(path))
            {
                // Stored relative to the package folder: with the package info in /pkg, a pick of
                // /pkg/can/a.json gives "can/a.json", and the load resolves it back against the
                // same folder.
                this.CalibrationPath = Path.GetRelativePath(Path.GetDirectoryName(this.packageViewModel.PackageInfoPath), path);
                LoadCANConfiguration();
            }
        }

        internal async void CreateFromDBC()
        {
            await CreateFromDBC(await parentViewModel.FileLocatorAsync("Pick DBC Calibration", "dbc", "DBC File", CalibrationPath));
        }

        /// <summary>
        /// The DBC file picked, or null when the dialog was cancelled.
        /// </summary>
        internal async Task CreateFromDBC(string pathToDBC)
        {
            // File.Exists is false for null, so a cancelled picker ends here before the process
            // state is started.
            if (!File.Exists(pathToDBC)) return;

            // This StartProcess is matched by the FinishProcess call in the continuation, which
            // runs whether generation faulted or completed.
            parentViewModel.StartProcess();
            parentViewModel.Console.ClearConsole();
            parentViewModel.Console.AddConsoleLine($"Creating CAN Configuration from DBC: {CalibrationPath}");

            // Progress posts each report through the context captured here, normally the UI
            // thread. Line reports end a console line and other reports append text.
            var progress = new Progress<CommandLineProgressInfo>(info =>
            {
                if (info.IsWriteLine)
                {
                    parentViewModel.Console.AddConsoleLine(info.Message);
                }
                else
                {
                    parentViewModel.Console.AddConsoleText(info.Message);
                }
            });

            await Task.Run(() =>
            {
                var packageInfoDirectory = Path.GetDirectoryName(this.packageViewModel.PackageInfoPath);
                var newCalibrationPath = Path.Combine(packageInfoDirectory, this.CreateCalibrationName());
                parentViewModel.RunCommandLineProcess($" --GenerateCalibrationFromDBC \"{pathToDBC}\" \"{newCalibrationPath}\"", packageInfoDirectory, progress, CancellationToken.None);

                // When the process produced no file, an empty string comes back; File.Exists is
                // false for it, so the continuation loads nothing.
                return File.Exists(newCalibrationPath) ? newCalibrationPath : string.Empty;
            }).ContinueWith(result =>
            {
                // The continuation may run off the UI thread, so the handling is marshalled to the
                // UI thread before it touches properties, the console or dialogs.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (result.Status == TaskStatus.Faulted)
                    {
                        parentViewModel.Console.AddConsoleLine($"{result.Exception.Message}");
                        // The dialog shows the inner exception's message because a faulted task's
                        // Exception is an AggregateException wrapping the real error.
                        parentViewModel.Dialog.ShowDialog("Creation Error", result.Exception?.InnerException?.Message ?? "", "OK");
                    }
                    else if (result.Status == TaskStatus.RanToCompletion)
                    {
                        if (File.Exists(result.Result))
                        {
                            this.CalibrationPath = Path.GetRelativePath(Path.GetDirectoryName(this.packageViewModel.PackageInfoPath), result.Result);
                            parentViewModel.Console.AddConsoleLine($"Create Completed at {CalibrationPath}");
                            LoadCANConfiguration();
                        }
                    }

                    parentViewModel.FinishProcess("");
                });
            });
        }

        /// <summary>
        /// Package "Pump" on port 1 gives "Pump.1.cancalibration.json", so ports in one package get
        /// distinct file names.
        /// </summary>
        private string CreateCalibrationName()
        {
            return $"{packageViewModel.PackageName}.{canIndex}.cancalibration.json";
        }

        internal void RemoveConfiguration()
        {
            // The port's entry goes, so the package names no file for it.
            packageViewModel.PackageInfo.CanCalibrationFiles.Remove(canIndex);
            // A fresh calibration replaces the old object instead of being cleared in place, so
            // interface and baud rate return to that object's defaults. The notifications below
            // refresh the bindings that read through it.
            this.CanClientCalibration = new CanClientCalibration();
            this.Nodes.Clear();
            this.Messages.Clear();

            OnPropertyChanged("CalibrationPath");
            OnPropertyChanged("Nodes");
            OnPropertyChanged("CanInterface");
            OnPropertyChanged("BaudRate");
        }

        private void LoadCANConfiguration()
        {
            // With no entry for the port, nothing is loaded and the current calibration object
            // stays as it is.
            if (this.CalibrationPath != null)
            {
                var pathToCalibration = Path.Combine(Path.GetDirectoryName(this.packageViewModel.PackageInfoPath), CalibrationPath);

                if (File.Exists(pathToCalibration))
                {
                    try
                    {
                        this.CanClientCalibration = JsonUtility.Deserialize<CanClientCalibration>(File.ReadAllText(pathToCalibration));
                        var port = $"can{canIndex}";
                        // The port name follows this view model's index whatever the file says, so
                        // a file taken from another port is saved back under this one.
                        if (this.CanClientCalibration.CanPort != port) this.CanClientCalibration.CanPort = port;

                        this.Nodes.Clear();

                        // Both lists are rebuilt from the loaded object in Id order, replacing any
                        // wrappers from an earlier load.
                        foreach (var node in this.CanClientCalibration.Nodes.OrderBy(x => x.Id))
                            this.Nodes.Add(new NodeViewModel(this.parentViewModel, this, node));

                        this.Messages.Clear();

                        foreach (var message in this.CanClientCalibration.Messages.OrderBy(x => x.Id))
                            this.Messages.Add(new MessageViewModel(this.parentViewModel, this, message));

                        OnPropertyChanged("CalibrationPath");
                        OnPropertyChanged("CanInterface");
                        OnPropertyChanged("BaudRate");
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read or parsed is not taken: the port is left with
                        // none, so the view still has an object to bind to and a save does not
                        // write over the file.
                        RemoveConfiguration();
                        parentViewModel.Dialog.ShowDialog("Calibration Error", $"{pathToCalibration}: {ex.Message}", "OK");
                    }
                }
                else
                {
                    // A path naming a missing file gives an empty calibration but keeps the path,
                    // so a later Save creates the file there.
                    this.CanClientCalibration = new CanClientCalibration();
                }
            }
        }

        internal void AddItem()
        {
            if (SelectedTab == 0)
            {
                // Adds a wrapper with a null definition to the current tab's collection.
                this.Nodes.Add(new NodeViewModel(this.parentViewModel, this, null));
            }
            else
            {
                this.Messages.Add(new MessageViewModel(this.parentViewModel, this, null));
            }
        }

        internal async void RemoveItem()
        {
            if (SelectedTab == 0)
            {
                // Confirmation is asked before checking for a selection, so with nothing selected
                // a Yes does nothing.
                var continueWork = await parentViewModel.Dialog.ShowDialog("Remove Node", "Are you sure you wish to remove the Selected Node?", "Yes", "Cancel");
                if (!continueWork) return;

                if (selectedNode != null)
                {
                    // The definition is removed from the calibration model and its wrapper from
                    // the view list, keeping the two in step for Save. The first remaining item,
                    // or null when the list is empty, then becomes selected.
                    this.CanClientCalibration.Nodes.Remove(selectedNode.NodeDefinition);
                    Nodes.Remove(selectedNode);
                    SelectedNode = Nodes.FirstOrDefault();
                }
            }
            else
            {
                var continueWork = await parentViewModel.Dialog.ShowDialog("Remove Message", "Are you sure you wish to remove the Selected Message?", "Yes", "Cancel");
                if (!continueWork) return;

                if (SelectedMessage != null)
                {
                    this.CanClientCalibration.Messages.Remove(SelectedMessage.MessageDefinition);

                    Messages.Remove(SelectedMessage);
                    SelectedMessage = Messages.FirstOrDefault();
                }
            }
        }

        internal void Save(string packageInfoDirectory)
        {
            //Check Null Path
            if (string.IsNullOrEmpty(CalibrationPath))
            {
                // A port with items but no file gets the generated name. A port with neither keeps
                // no path, and nothing is written.
                if (nodes.Count > 0 || messages.Count > 0)
                    CalibrationPath = CreateCalibrationName();
            }

            //Save
            if (!string.IsNullOrEmpty(CalibrationPath))
            {
                // CalibrationPath is relative to the package info file's folder, which is what
                // the caller passes in.
                var calibrationPath = Path.Combine(packageInfoDirectory, CalibrationPath);
                var text = JsonUtility.Serialize(CanClientCalibration);

                // Writes the whole calibration as JSON, replacing any existing file at that path.
                File.WriteAllText(calibrationPath, text);
            }
        }
    }
}
