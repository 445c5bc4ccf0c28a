/*
 * Acts as the root view model of the desktop app: it loads the JSON settings, creates every child
 * view model with a back reference to itself, and then shows the login popup or starts the UI.
 * Long-running work follows StartProcess, then RunCommandLineProcess, then FinishProcess. Those
 * three share the progress flag, the console's earlier visibility and the current cancel object.
 * Packages are opened from a file dialog or the recent list, and PromptSave runs before the
 * selection is replaced. The recent list lives in Settings.RecentItems, is copied into the
 * bindable RecentItems collection, and is written back to Settings.json after each change.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Tallelor.CustomerTools.ViewModel;
using Tallelor.CustomerTools.Views;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Utility;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.IdentityModel.Tokens;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;

namespace Tallelor.CustomerTools
{
    class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Chooses how RunCommandLineProcess runs the tool: true calls CommandLine.Execute in this
        /// process, false starts the executable from GetCommandLinePath as a child process.
        /// </summary>
        bool useInternalCommandLine = false;
        bool progressVisibility = false;
        bool loggedIn = false;
        bool isExit = false;
        /// <summary>
        /// Set by LoadSettings when the stored version differs from the running assembly's version;
        /// InitUI then opens the plugins popup with it.
        /// </summary>
        public bool showNewVersionHelp = false;
        bool isWorking = false;
        public bool IsWorking {
            get { return isWorking; }
            set { OnSetValue(ref isWorking, value); }
        }

        /// <summary>
        /// Set by StartProcess and cleared by FinishProcess, so Cancel only reaches work started
        /// through StartProcess.
        /// </summary>
        Tallelor.System.ICanCancel cancelObject;
        /// <summary>
        /// Stays false until every child view model exists, so InitUI does nothing if it is reached
        /// during construction, before ActiveConnection has been created.
        /// </summary>
        bool modelReady = false;
        public MainViewModel()
        {
            // Settings are loaded first because LoadSettings fills RecentItems and
            // showNewVersionHelp, which the views and InitUI read.
            LoadSettings();
            About = new AboutViewModel(this);
            Console = new ConsoleViewModel(this);
            Dialog = new DialogViewModel(this);
            Popup = new PopupViewModel(this);
            ActiveConnection = new ActiveConnectionViewModel(this);
            Plugins = new PluginsViewModel(this);
            TeamsViewModel = new SparkTeamEditorViewModel(this);
            Connections = new ConnectionsViewModel(this);
            SparkLogin = new SparkLoginViewModel(this);
            Updates = new UpdatesViewModel(this);
            Downloads = new DownloadsViewModel(this);
            modelReady = true;
            // loggedIn starts false, so the login popup is shown unless something during
            // construction has already set LoggedIn through its setter.
            if (!LoggedIn)
                Popup.ShowPopup(new SparkLoginView() { DataContext = SparkLogin });
            else
                InitUI();
        }

        internal void InitUI()
        {
            if (modelReady)
            {
                ActiveConnection.Init();
                if (showNewVersionHelp)
                    Plugins.OpenPopup(showNewVersionHelp);
            }
        }

        internal bool TallelorToolsReady { get { return true; }set { } }
        public RecentItem SelectedProject { get; set; }

        public Settings Settings { get; private set; }
        internal ActiveConnectionViewModel ActiveConnection { get; private set; }
        internal PopupViewModel Popup { get; private set; }
        internal DownloadsViewModel Downloads { get; private set; }
        internal DialogViewModel Dialog { get; private set; }
        internal ConsoleViewModel Console { get; private set; }
        internal UpdatesViewModel Updates { get; private set; }
        public ConnectionsViewModel Connections { get; private set; }
        public SparkLoginViewModel SparkLogin { get; private set; }
        public PluginsViewModel Plugins { get; private set; }
        public AboutViewModel About { get; private set; }
        PackageViewModel? selectedPackage;
        /// <summary>
        /// Setting a package calls its InitModel and raises Title, because the window title
        /// includes the package name; assigning null just drops the name from the title.
        /// </summary>
        internal PackageViewModel? SelectedPackage {
            get { return selectedPackage; }
            set
            {
                selectedPackage = value;
                selectedPackage?.InitModel();
                OnPropertyChanged(nameof(SelectedPackage));
                OnPropertyChanged(nameof(Title));
            }
        }
        public string Title
        {
            get { return $"TorviNix Developer Toolkit - {GetVersion()}{(SelectedPackage != null ? " (" + SelectedPackage.PackageName + ")" : "")}"; }
            set { }
        }
        public bool LoggedIn
        {
            get { return loggedIn; }
            // Every assignment, including false from Logout, runs LoginCompleted and so starts
            // another team load.
            set { loggedIn = value; OnPropertyChanged(); LoginCompleted(); }
        }
        void LoginCompleted()
        {
            ProgressVisible = true;
            // Teams load on a thread-pool thread, and Wait blocks that thread until loading ends.
            // The continuation clears the progress flag whether or not the load faulted, because
            // ContinueWith has no condition.
            Task.Run(() =>
            {
                StatusText = "Loading Projects...";
                TeamsViewModel?.LoadTeams()?.Wait();
            }).ContinueWith((t) =>
            {
                ProgressVisible = false;
            });
        }

        public string GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        public bool ProgressVisible
        {
            get { return progressVisibility; }
            // IsWorking is kept equal to this flag, so bindings to either one see the same busy
            // state.
            private set
            {
                IsWorking = value;
                progressVisibility = value;
                OnPropertyChanged(nameof(ProgressVisible));
            }
        }
        string statusText;
        public string StatusText
        {
            get { return statusText; }
            set { statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }
        public bool IsExit
        {
            get { return isExit; }
            set { isExit = value; OnPropertyChanged(nameof(IsExit)); }
        }
        public SparkTeamEditorViewModel TeamsViewModel { get; set; }
        /// <summary>
        /// Returns without doing anything while progress is already shown, including during the
        /// team load started by LoginCompleted, so only one process is tracked at a time and its
        /// cancel object is not replaced.
        /// </summary>
        public void StartProcess(ICanCancel cancelObject = null)
        {
            if (ProgressVisible)
                return;

            // Records whether the console was already open, so FinishProcess can hide only a
            // console that this call opened.
            originalConsoleState = Console.ConsoleVisible;
            Console.ShowConsole();
            ProgressVisible = true;
            this.cancelObject = cancelObject;
        }

        bool originalConsoleState;
        public void FinishProcess(string result ="")
        {
            // Runs on the UI thread so it can be called from a worker thread when a process ends.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(new Action(() =>
            {
                if (!string.IsNullOrEmpty(result))
                    Console.AddConsoleLine(result);

                // A console the user had open before StartProcess stays open; one opened by
                // StartProcess is hidden through HideConsole(5000).
                if (!originalConsoleState)
                    Console.HideConsole(5000);

                ProgressVisible = false;
                cancelObject = null;
            }), Avalonia.Threading.DispatcherPriority.Normal);
        }

        internal void Cancel()
        {
            // Does nothing when no cancel object was passed to StartProcess or the process has
            // already finished.
            cancelObject?.Cancel();
        }

        ObservableCollection<RecentItem> recentItems;
        public ObservableCollection<RecentItem> RecentItems { get => recentItems; set { recentItems = value; OnPropertyChanged(); } }

        internal void RunCommandLineProcess(string processArgs, string workingDirectory, IProgress<CommandLineProgressInfo> progressString, CancellationToken token)
        {
            string fullCommandLine = GetCommandLinePath();

            if (useInternalCommandLine)
            {
                using (var writer = new LocalConsoleWriter())
                {
                    // One handler serves both events, and IsWriteLine tells the receiver whether
                    // the text ended a line.
                    EventHandler<LocalConsoleWriterEventArgs> handler = new((sender, e) =>
                    {
                        progressString.Report(new CommandLineProgressInfo() { IsWriteLine = e.IsWriteLine, Message = e.Value });
                    });

                    writer.WriteLineEvent += handler;
                    writer.WriteEvent += handler;
                    // Process-wide standard output is pointed at the writer, so anything
                    // CommandLine.Execute prints is raised as writer events.
                    global::System.Console.SetOut(writer);

                    List<string> words = new List<string>();
                    // Splits the arguments the way a shell would for simple cases: a quoted run is
                    // kept as one word, and its quotes are then trimmed. For example, build "My
                    // App" -v gives build, My App and -v.
                    words.AddRange(Regex.Matches(processArgs, @"[\""].+?[\""]|[^ ]+")
                    .Cast<Match>()
                    .Select(m => m.Value.Trim('"'))
                    .ToList());

                    CommandLine.Execute(words.ToArray());

                    // Handlers are detached before the writer is disposed at the end of the using
                    // block.
                    writer.WriteLineEvent -= handler;
                    writer.WriteEvent -= handler;
                }
            }
            else
            {
                // Each output line of the child process is reported as a whole line, with
                // IsWriteLine set to true.
                IProgress<CommandOutput> p = new Progress<CommandOutput>(info =>
                {
                    progressString.Report(new CommandLineProgressInfo() { Message = info.Data, IsWriteLine = true });
                });
                // On Linux the tool may lack the execute bit, so chmod +x is run first; RunProcessAsync
                // returns only once its process has exited, so the tool starts after chmod.
                if (OperatingSystem.IsLinux())
                    ProcessUtility.RunProcessAsync("chmod", "+x " + fullCommandLine, workingDirectory, p, token);

                ProcessUtility.RunProcessAsync(fullCommandLine, processArgs, workingDirectory, p, token);
            }
        }

        /// <summary>
        /// While a debugger is attached, the development support folder for the family is used if
        /// it exists. Otherwise, or if the lookup throws, the folder named for the family under the
        /// installed PlatformSupport tool path is used.
        /// </summary>
        public string GetPlatformPath(PlatformFamily family)
        {
            string commandLinePath = string.Empty;
            if (Debugger.IsAttached)
            {
                try
                {
                    commandLinePath = PlatformSupportPathInfo.GetPlatformSupportPath(family);
                    if (Directory.Exists(commandLinePath))
                        return commandLinePath;
                }
                catch { }
            }
            return Path.Combine(CustomerToolPaths.GetToolPath("PlatformSupport"), PlatformSupportPathInfo.GetPlatformFolderName(family));
        }

        /// <summary>
        /// Uses the same debugger-first choice as GetPlatformPath, but checks for the executable
        /// file rather than the folder. On Windows ".exe" is appended, giving for example
        /// &lt;PlatformSupport&gt;\&lt;platform folder&gt;\CommandLine\Tallelor.CommandLine.exe.
        /// </summary>
        public string GetCommandLinePath()
        {
            string commandLinePath = string.Empty;
            if (Debugger.IsAttached)
            {
                try
                {
                    string basePath = PlatformSupportPathInfo.GetPlatformSupportPath(SystemInfo.CurrentPlatform);
                    commandLinePath = Path.Combine(basePath, "CommandLine", "Tallelor.CommandLine");
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        commandLinePath += ".exe";
                }
                catch { }
                if (File.Exists(commandLinePath))
                    return commandLinePath;
            }

            var basePathFromToolsPath = CustomerToolPaths.GetToolPath("PlatformSupport");
            // The installed path is returned without an existence check, so a missing tool only
            // shows up when the process is started.
            commandLinePath = Path.Combine(basePathFromToolsPath, PlatformSupportPathInfo.GetPlatformFolderName(SystemInfo.CurrentPlatform), "CommandLine", "Tallelor.CommandLine");
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                commandLinePath += ".exe";
            return commandLinePath;
        }
        /// <summary>
        /// Returns null when the dialog is cancelled or the app does not use a classic desktop
        /// lifetime, since no main window is then available to own the dialog.
        /// </summary>
        internal async Task<string> FolderLocatorAsync(string dialogTitle, string? defaultPath = null)
        {
            string path = null;
            OpenFolderDialog dialog = new OpenFolderDialog();
            dialog.Directory = defaultPath;
            dialog.Title = dialogTitle;
            var desktop = Avalonia.Application.Current.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

            if (desktop != null)
            {
                var result = await dialog.ShowAsync(desktop.MainWindow);
                if (result != null)
                    path = result;
            }
            // Go to result
            return path;
        }
        internal async Task<string> FileLocatorAsync(string dialogTitle, string extension, string fileType, string currentFile = "")
        {
            string path = null;
            // Open file browser to search for file
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = dialogTitle;
            // The dialog opens in currentFile's folder with its name preselected; an empty
            // extension adds no filter, so all files are shown.
            dialog.InitialFileName = Path.GetFileName(currentFile);
            dialog.Directory = Path.GetDirectoryName(currentFile);
            if (extension != "")
                dialog.Filters.Add(new FileDialogFilter() { Extensions = { extension }, Name = fileType });
            dialog.Title = dialogTitle;
            dialog.AllowMultiple = false;

            var desktop = Avalonia.Application.Current.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

            if (desktop != null)
            {
                var result = await dialog.ShowAsync(desktop.MainWindow);
                // Only a single selected file is accepted; a cancelled dialog or any other count
                // leaves the result null.
                if (result != null && result.Length == 1)
                    path = result[0];
            }

            // Go to result
            return path;
        }

        internal async Task<string> FileSaveDialogAsync(string dialogTitle, string extension, string fileType, string currentFile = "")
        {
            string path = null;
            // Open file browser to search for file
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = dialogTitle;
            // Unlike FileLocatorAsync, the whole currentFile string is given as the initial file
            // name and no directory is set.
            dialog.InitialFileName = currentFile;
            if (extension != "")
                dialog.Filters.Add(new FileDialogFilter() { Extensions = { extension }, Name = fileType });
            dialog.Title = dialogTitle;

            var desktop = Avalonia.Application.Current.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

            if (desktop != null)
            {
                // The dialog's own result is returned directly, which is null when the user
                // cancels.
                path = await dialog.ShowAsync(desktop.MainWindow);
            }

            // Go to result
            return path;
        }

        internal void ShowHelp()
        {
            using (var process = new Process())
            {
                string goToFolder = "explorer.exe";
                string helpFile = "index.html";
                // Help is opened from the APIHelp folder next to the app, with index.html resolved
                // against that working directory (the process may be dotnet, started with the dll).
                string filePath = Path.Combine(AppContext.BaseDirectory, "APIHelp");
                // explorer.exe is used except on Linux, where xdg-open opens the page with the
                // default handler.
                if (OperatingSystem.IsLinux())
                    goToFolder = "xdg-open";
                try
                {
                    ProcessUtility.RunProcessInWindow(goToFolder, helpFile, false, filePath);
                }
                catch (Exception ex)
                {
                    // A launch failure is reported in a dialog instead of being thrown to the
                    // caller.
                    Dialog.ShowDialog("Launch Error", $"Unable to launch api help at location '{helpFile}'. Default Browser may not be configured.", "OK");
                }
            }
        }
        /// <summary>
        /// Toggles the open-package popup. With recent items it shows the list bound to this view
        /// model; with an empty list it goes straight to the file dialog.
        /// </summary>
        internal void OpenPackage()
        {
            if (this.Popup.RootPopup is OpenPackageView)
                this.Popup.DismissPopup();
            else
            {
                if (RecentItems.Count > 0)
                {
                    this.Popup.DismissPopup();
                    this.Popup.ShowPopup(new OpenPackageView() { DataContext = this });
                }
                else
                    BrowsePackage();
            }
        }

        internal async void BrowsePackage()
        {
            // Search for file
            var dialog = new OpenFileDialog();
            dialog.Title = "Select an Tallelor Package File";
            dialog.AllowMultiple = false;
            // The filter matches files named PackageInfo.json; AllowMultiple is false, so the loop
            // handles at most one path.
            dialog.Filters.Add(new FileDialogFilter() { Extensions = { "PackageInfo.json" }, Name = "Package Info" });

            var desktop = Avalonia.Application.Current.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

            if (desktop != null)
            {
                var result = await dialog.ShowAsync(desktop.MainWindow);
                if (result != null)
                {
                    foreach (var path in result)
                    {
                        // The current package is saved or closed before the picked one opens.
                        await PromptSave();
                        // A package that fails to load is reported in a dialog; PromptSave has
                        // already cleared the previous selection by this point.
                        try
                        {
                            OpenProject(path);
                        }
                        catch (Exception ex)
                        {
                            Dialog.ShowDialog("Invalid Project", "An error occured while opening this Package File. File is corrupted or not a valid PackageInfo file.", "OK");
                        }
                    }
                }
            }
        }

        internal void OpenProject(string path)
        {
            this.Popup.DismissPopup();
            // SelectedPackage must be set before UpdateRecentItem, because that method reads the
            // name, description and version from the new package.
            SelectedPackage = new PackageViewModel(this, path);
            UpdateRecentItem(path);
        }

        void UpdateRecentItem(string path)
        {
            // Paths are matched by exact string, so the same file written with a different case or
            // separators gets its own entry.
            RecentItem existingItem = RecentItems.FirstOrDefault(x => x.FilePath == path);
            if (existingItem == null)
            {
                // Add to my list.
                Settings.RecentItems.Insert(0, new RecentItem() { FilePath = path, Name = SelectedPackage.PackageName, Description = $"{SelectedPackage.PackageDescription} ({SelectedPackage.ApplicationVersion})" });
                RecentItems = new ObservableCollection<RecentItem>(Settings.RecentItems);
                SaveSettings();
            }
            else
            {
                existingItem.Name = SelectedPackage.PackageName;
                existingItem.Description = $"{SelectedPackage.PackageDescription} ({SelectedPackage.ApplicationVersion})";
                // An existing entry is moved to the front, and the bindable collection is rebuilt
                // from Settings so both lists keep the same order.
                Settings.RecentItems.Remove(existingItem);
                Settings.RecentItems.Insert(0, existingItem);
                RecentItems = new ObservableCollection<RecentItem>(Settings.RecentItems);
                SaveSettings();
            }
        }

        /// <summary>
        /// Runs before a package is replaced and on exit. Chosen changes are saved only if the
        /// package validates. When isExit is set the process ends with code 0 after the prompt;
        /// otherwise the selection is cleared.
        /// </summary>
        internal async Task PromptSave()
        {
            if (CheckForPackageChanges())
            {
                bool dialogResult;
                if (isExit)
                    dialogResult = await Dialog.ShowDialog("Save Package", "Do you want to save package changes before exiting?", "Save", "Exit");
                else
                    dialogResult = await Dialog.ShowDialog("Save Package", "Do you want to save package changes before closing?", "Save", "Close");
                if (dialogResult)
                {
                    SavePackage();
                }
            }
            if (isExit)
                Environment.Exit(0);
            SelectedPackage = null;
        }

        internal void SavePackage()
        {
            // Nothing is saved or added to the recent list when validation fails.
            if (SelectedPackage.Validate())
            {
                SelectedPackage.SavePackage();
                UpdateRecentItem(selectedPackage.PackageInfoPath);
            }
        }

        internal bool CheckForPackageChanges()
        {
            if (selectedPackage == null)
                return false;
            // Changes are found by comparing the serialized model text with the file text exactly,
            // so any difference in layout also counts as a change. The file is read on every call.
            string modelData = JsonUtility.Serialize(SelectedPackage.PackageInfo);
            string fileData = File.ReadAllText(SelectedPackage.PackageInfoPath);
            if (fileData != modelData)
                return true;
            return false;
        }

        internal void OpenNewPackage()
        {
            // Clicking again while the popup is open closes it; otherwise any open popup is
            // dismissed first and a fresh view model is created.
            if (this.Popup.RootPopup is NewPackageView)
                this.Popup.DismissPopup();
            else
            {
                this.Popup.DismissPopup();
                this.Popup.ShowPopup(new NewPackageView() { DataContext = new NewPackageViewModel(this) });
            }
        }
        internal async void OpenExisting()
        {
            // A missing selection or a deleted file leads to the removal prompt. Choosing Yes
            // removes the entry from both lists in memory, and Settings.json is updated at the
            // next SaveSettings.
            if (SelectedProject != null && File.Exists(SelectedProject.FilePath))
                OpenProject(SelectedProject.FilePath);
            else
            {
                bool continueWork = await Dialog.ShowDialog("File Not Found", "The selected ProjectInfo file is not longer available, do you wish to remove it from the list?", "Yes", "Cancel");
                if (!continueWork)
                    return;

                Settings.RecentItems.Remove(SelectedProject);
                RecentItems.Remove(SelectedProject);
            }
        }
        internal void OpenOptions()
        {
            // Uses the same toggle pattern as OpenNewPackage, with the login view model as the
            // options view's data context.
            if (this.Popup.RootPopup is SparkOptionsView)
                this.Popup.DismissPopup();
            else
            {
                this.Popup.DismissPopup();
                this.Popup.ShowPopup(new SparkOptionsView() { DataContext = SparkLogin });
            }
        }
        internal void OpenTeams()
        {
            if (this.Popup.RootPopup is SparkTeamsView)
                this.Popup.DismissPopup();
            else
            {
                this.Popup.DismissPopup();
                this.Popup.ShowPopup(new SparkTeamsView() { DataContext = TeamsViewModel });
            }
        }

        internal void ShowSparkUpdates()
        {
            if (Updates.UpdatesVisible)
                Updates.HideUpdates();
            else
                Updates.ShowUpdates();
        }
        internal void ToggleConsole()
        {
            if (Console.ConsoleVisible)
                Console.HideConsole();
            else
                Console.ShowConsole();
        }
        /// <summary>
        /// Setting LoggedIn starts the team load before the popup is dismissed and InitUI
        /// initialises the active connection.
        /// </summary>
        internal void LogIn()
        {
            LoggedIn = true;
            Popup.DismissPopup();
            InitUI();
            Updates?.RefreshList();
        }

        internal void Logout()
        {
            LoggedIn = false;
            // Clears the selected team and the team list, so no data from the previous account
            // stays bound before the login popup is shown again.
            TeamsViewModel.SelectedTeam = null;
            TeamsViewModel.Teams.Clear();
            Popup.DismissPopup();
            Popup.ShowPopup(new SparkLoginView() { DataContext = SparkLogin });
        }
        internal void LoadSettings()
        {
            string settingsPath = CustomerToolPaths.GetSettingsPath("Settings.json");
            // A missing settings file gives default settings; nothing is written unless the
            // version or upgrade checks below change something.
            if (!File.Exists(settingsPath))
                Settings = new Settings();
            else
                Settings = JsonUtility.Deserialize<Settings>(File.ReadAllText(settingsPath));

            // A first run, or a run after the version changed, stores the new version and sets the
            // flag that makes InitUI show the plugins popup.
            if (Settings.CurrentVersion != GetVersion())
            {
                Settings.CurrentVersion = GetVersion();
                this.showNewVersionHelp = true;
                SaveSettings();
            }

            // A file left at LastUpgradePath is deleted once, and the path is cleared and saved so
            // the next start skips this step.
            if(File.Exists(Settings.LastUpgradePath))
            {
                File.Delete(Settings.LastUpgradePath);
                Settings.LastUpgradePath = null;
                SaveSettings();
            }

            RecentItems = new ObservableCollection<RecentItem>(Settings.RecentItems);
        }

        /// <summary>
        /// Rewrites the whole settings file from the in-memory Settings object each time.
        /// </summary>
        internal void SaveSettings()
        {
            string settingsPath = CustomerToolPaths.GetSettingsPath("Settings.json");
            File.WriteAllText(settingsPath, JsonUtility.Serialize(Settings));
        }

    }
}
