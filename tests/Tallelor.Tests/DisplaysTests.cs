/*
 * Drives the Customer Tools main window headlessly through its view models and checks what reaches
 * the device, the settings file, Spark and the console. Each test builds a fresh window with
 * ShowApp, which reseeds the two loopback profiles first. Until pumps the Avalonia dispatcher
 * while it polls, so work the view models queue onto the UI thread can run. Longer jobs go through
 * AcceptAndFinish: confirm the dialog, then wait for the progress bar to clear. Picker stands in
 * for the desktop lifetime and storage provider the file dialogs need. Processes, temp folders and
 * environment variables the tests change are restored or killed in finally blocks.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using Tallelor.CustomerTools;
using Tallelor.CustomerTools.ViewModel;
using Tallelor.CustomerTools.Views;
using Tallelor.ServiceFramework;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.Security;
using Tallelor.System;
using Tallelor.System.Hardware;

namespace Tallelor.Tests;

/// <summary>
/// Customer Tools displays (profiles, lock/unlock, Prep, install, dependencies) and the status bar,
/// through the app's view models, against the SSH display stand-in (127.0.0.2), a --StartServices
/// SystemService on the same address and the Spark stand-in.
/// </summary>
[Collection("Spark")]
public class DisplaysTests(SparkStandIn spark)
{
    /// <summary>Loopback profiles, written before the app's first start (CustomerToolsApp) and before each test here.</summary>
    internal static void SeedConnections() =>
        File.WriteAllText(CustomerToolPaths.GetSettingsPath("ConnectionList.json"),
            "[{\"description\":\"Display\",\"hostName\":\"127.0.0.2\",\"systemServicePort\":5001,\"userName\":\"root\",\"platformFamily\":\"OpenViewLinux\",\"platformQualifier\":\"S50\"}," +
            "{\"description\":\"This Machine\",\"hostName\":\"localhost\",\"systemServicePort\":5001,\"userName\":\"root\"}]");

    /// <summary>
    /// Builds a new window each call, so state from an earlier test's view models does not carry
    /// over; only the files and static settings touched here persist.
    /// </summary>
    static MainViewModel ShowApp()
    {
        // Writes the profiles file before the window exists, so the new view models load exactly
        // the Display and This Machine profiles.
        SeedConnections();
        // Set before MainWindow is constructed, so it is already in force for anything the window
        // builds.
        TallelorClientBase<Tallelor.Services.System.SystemMessageTypes.Ids>.AutoStartEnabled = false;
        var window = new MainWindow();
        window.Show();
        // The Picker lifetime answers MainWindow with this window, giving the app's dialogs an
        // owner.
        Picker.Window = window;
        return (MainViewModel)window.DataContext;
    }

    /// <summary>
    /// Polls done every 50 ms up to seconds (60 s is about 1200 rounds) and returns quietly on
    /// timeout, so callers must assert the outcome themselves.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 60)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end;)
        {
            // The tests run on the UI thread, so queued dispatcher work only advances when it is
            // pumped here.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        // One last pump after the loop, so work queued by the step that made done true is applied
        // before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Confirms the job's dialog, with the progress bar free for the job, and waits until the job has
    /// finished: the answer reaches the job through a pool thread, which on a busy run can take
    /// seconds, so the job's own first line ("Beginning ...", written just before it takes the bar)
    /// tells that it started.
    /// </summary>
    static async Task AcceptAndFinish(MainViewModel main)
    {
        // Both must hold: a dialog with the bar still busy belongs to the previous job.
        await Until(() => main.Dialog.DialogVisible && !main.ProgressVisible);
        // Cleared so the "Beginning" check below matches only this job's output, not an earlier
        // one.
        main.Console.ClearConsole();
        main.Dialog.AcceptMessage();
        await Until(() => main.Console.ConsoleOutput.StartsWith("Beginning"));
        // The job's own limit is 120 s, longer than the 60 s default used to see it start.
        await Until(() => !main.ProgressVisible, 120);
    }

    [AvaloniaFact]
    public async Task ProfilesAreAddedEditedAndRemovedAndEachEditIsSaved()
    {
        var main = ShowApp();
        main.Connections.OpenSettings();
        // OpenSettings puts the profile editor on the popup; the later edits act on the profile
        // selected there.
        Assert.IsType<ConnectionsView>(main.Popup.RootPopup);

        // AddItem selects the new profile as EditConfigurationInfo, so the setters below write to
        // it.
        main.Connections.AddItem();
        var profile = main.Connections.EditConfigurationInfo;
        profile.Description = "Bench";
        profile.HostName = "127.0.0.3";
        profile.SystemServicePort = 5011;
        profile.UserName = "admin";
        profile.PrivateKeyFile = "/keys/bench";
        profile.PlatformDescription = HardwareInfo.GetHardwareInfo(PlatformFamily.OpenViewLinux, "S50").PlatformDescription;
        // Read with no explicit save call: each property set above has already persisted the list.
        var saved = File.ReadAllText(CustomerToolPaths.GetSettingsPath("ConnectionList.json"));
        // "OpenViewLinux" comes from the PlatformDescription assignment; the other values come
        // from their own setters.
        foreach (var value in new[] { "Bench", "127.0.0.3", "5011", "admin", "/keys/bench", "OpenViewLinux" }) Assert.Contains(value, saved);

        // Removal only asks for confirmation; the profile is removed after AcceptMessage, and not
        // synchronously, hence the wait below.
        main.Connections.RemoveItem();
        main.Dialog.AcceptMessage();
        // Two is the seeded count, so this holds once the added profile is gone.
        await Until(() => main.Connections.ConnectionList.Count == 2);
        Assert.DoesNotContain("Bench", File.ReadAllText(CustomerToolPaths.GetSettingsPath("ConnectionList.json")));
        Assert.Equal(["Display", "This Machine"], main.Connections.ConnectionList.Select(x => x.Description));
    }

    [AvaloniaFact]
    public async Task LockPushesALocalKeyAndUnlockAllowsPasswordsAgain()
    {
        // The real HOME is kept so the finally block can restore it for later tests.
        var home = Environment.GetEnvironmentVariable("HOME");
        using var display = new PrepTests.Display();
        // Points HOME at a temp folder so the generated key and ~/.ssh/config land there, not in
        // the user's home.
        Environment.SetEnvironmentVariable("HOME", Cli.TempFolder());
        try
        {
            var main = ShowApp();
            main.Connections.OpenSettings();

            main.Connections.SecureDevice();
            await AcceptAndFinish(main);
            // The key is named after the profile description, under HOME/.ssh/Tallelor.
            var key = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".ssh", "Tallelor", "Display");
            Assert.Equal(key, main.Connections.EditConfigurationInfo.PrivateKeyFile);
            // The locally generated public key must now appear in root's authorized_keys on the
            // display.
            Assert.Contains(File.ReadAllText(key + ".pub").Trim(), display.Run("cat /home/root/.ssh/authorized_keys"));
            // Locking rewrites dropbear's options to "-s"; unlocking below must put "-B" back.
            Assert.Contains("DROPBEAR_EXTRA_ARGS= -s", display.Run("cat /etc/default/dropbear"));
            // Locking also adds an SSH host entry for the display's address to the local config.
            Assert.Contains("Host 127.0.0.2", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".ssh", "config")));

            main.Connections.UnSecureDevice();
            await AcceptAndFinish(main);
            // The "Device Unlocked." line can still arrive after the bar clears, so it is waited
            // for separately.
            await Until(() => main.Console.ConsoleOutput.Contains("Device Unlocked."));
            Assert.Contains("Device Unlocked.", main.Console.ConsoleOutput);
            Assert.Contains("DROPBEAR_EXTRA_ARGS= -B", display.Run("cat /etc/default/dropbear"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    /// <summary>The app logged in to Spark as login, with its command line run inside the device stand-in, and the Displays popup open on the display.</summary>
    async Task<MainViewModel> ShowDisplaysLoggedIn(string login, PrepTests.Display display)
    {
        // Shows the app with the seeded profiles before the command line is placed.
        var main = ShowApp();
        // The command line where the app looks for it, run inside the device stand-in.
        var commandLine = main.GetCommandLinePath();
        // The folder may not exist on a fresh run.
        Directory.CreateDirectory(Path.GetDirectoryName(commandLine));
        // Single-quoted paths keep spaces intact; "$@" passes on every argument the app gives the
        // command line.
        File.WriteAllText(commandLine, $"#!/bin/sh\nexec '{Cli.DeviceRun}' '{Cli.ExePath}' \"$@\"\n");
        // rwxr-xr-x, so the app can run the script.
        File.SetUnixFileMode(commandLine, (UnixFileMode)0b111_101_101);
        // Lets TLS to Spark trust the fixture's CA bundle; the variable is not reset afterwards.
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", spark.CaBundle);

        main.SparkLogin.SparkUrl = spark.Url;
        main.SparkLogin.LoginName = login;
        main.SparkLogin.Password = SparkStandIn.Password;
        main.SparkLogin.LoginToSpark();
        // After the login the projects load behind the progress bar that the prep shows too.
        await Until(() => main.LoggedIn && !main.ProgressVisible, 30);
        // On failure the dialog text usually says why the login failed.
        Assert.True(main.LoggedIn, main.Dialog.DialogText);

        main.Connections.OpenSettings();
        // Uses the display's own key so the prep can reach it over SSH.
        main.Connections.EditConfigurationInfo.PrivateKeyFile = Path.Combine(display.Folder, "id_rsa");
        return main;
    }

    [AvaloniaFact]
    public async Task PrepRunsTheCommandLineWithTheProfileAndTheSparkLogin()
    {
        using var display = new PrepTests.Display();
        var main = await ShowDisplaysLoggedIn(SparkStandIn.FleetLogin, display);
        // A fleet login does not get factory prep; the factory test below checks the opposite.
        Assert.False(main.Connections.CanFactoryPrep);
        main.Connections.Prep();
        await AcceptAndFinish(main);

        // The compatibility line is checked once the job ends, with a wait because it may arrive
        // late.
        await Until(() => main.Console.ConsoleOutput.Contains("Prep is compatible with 2023-05-10T084040.kirkstone.a172aa1"));
        Assert.Contains("Prep is compatible with 2023-05-10T084040.kirkstone.a172aa1", main.Console.ConsoleOutput);
        // Prep enables the installer service on the display.
        Assert.Contains("Tallelor.Installer.service", display.Run("ls /etc/systemd/system/multi-user.target.wants"));
    }

    [AvaloniaFact]
    public async Task FactoryPrepStoresTheNumbersTypedIntoItsPanelWithThePasswordGivenThere()
    {
        using var display = new PrepTests.Display();
        var main = await ShowDisplaysLoggedIn(SparkStandIn.FactoryLogin, display);
        // Factory prep is only offered to the factory login.
        Assert.True(main.Connections.CanFactoryPrep);
        // The device tree string ends in a NUL byte, which tr strips so the serial matches Spark's
        // key.
        var serial = display.Run("tr -d '\\0' < /sys/firmware/devicetree/base/serial-number");
        async Task FactoryPrep(string password, string partNumber)
        {
            // Opening the panel reads the serial and record, not synchronously, so the panel flag
            // is waited for.
            main.Connections.ShowFactoryPrepData();
            await Until(() => main.Connections.ShowFactoryPrep, 30);
            Assert.Equal(SparkStandIn.FactoryLogin, main.Connections.FactoryPrepConnectionInfo.Login);
            // The password goes in through the panel's control, the path a user takes, rather than
            // a view model property.
            CustomerToolsShellTests.Type(main, "Password", password);
            main.Connections.FactoryInfo.PartNumber = partNumber;
            main.Connections.FactoryInfo.SerialNumber = "SN-" + partNumber;
            main.Connections.FactoryInfo.MacAddress = "02:00:00:00:00:77";
            main.Connections.FactoryPrep();
            await AcceptAndFinish(main);
        }

        // A wrong password must fail with HTTP 401 and leave Spark's record untouched.
        await FactoryPrep("wrong-pw", "PN-76");
        await Until(() => main.Console.ConsoleOutput.Contains("401"));
        Assert.Contains("401", main.Console.ConsoleOutput);
        // NotEqual rather than Equal, since the record may hold numbers from an earlier run.
        Assert.NotEqual("PN-76", SparkTeamClient.SharedSparkClient.GetFactoryInfo("OpenViewLinux", serial).PartNumber);

        await FactoryPrep(SparkStandIn.Password, "PN-77");
        // With the right password the typed numbers reach Spark and the device's hardware file,
        // along with a signed manifest.
        Assert.Equal("SN-PN-77", SparkTeamClient.SharedSparkClient.GetFactoryInfo("OpenViewLinux", serial).SerialNumber);
        Assert.Contains("SN-PN-77", display.Run("cat /usr/local/Tallelor/factory/hardware/HardwareConfiguration.json"));
        Assert.Contains("Manifest.sig", display.Run("ls /usr/local/Tallelor/factory/hardware"));

        // A later Prep of the unit reads the numbers back from Spark.
        display.Run("rm -r /usr/local/Tallelor");
        // With the local file gone, the PN-77 seen below can only have come from Spark's record.
        main.Connections.Prep();
        await AcceptAndFinish(main);
        Assert.Contains("PN-77", display.Run("cat /usr/local/Tallelor/factory/hardware/HardwareConfiguration.json"));
    }

    [AvaloniaFact]
    public void InstallApplicationIsRefusedWhenTheDisplayIsNotRunningTheInstaller()
    {
        var main = ShowApp();
        main.Connections.OpenSettings();

        // No service is running on the display here, so the call fails at once, without a progress
        // bar.
        main.Connections.InstallApplication();

        Assert.Equal("Connection Error", main.Dialog.DialogTitle);
        Assert.Contains("Hit the 'Stop Application' Button", main.Console.ConsoleOutput);
        Assert.False(main.ProgressVisible);
    }

    [AvaloniaFact]
    public void AProfileWithNoDescriptionYetPrintsAsEmptyText()
    {
        var main = ShowApp();
        // A new profile has no description; ToString gives "" rather than null.
        Assert.Equal("", new ConnectionInfo(main.Connections).ToString());
    }

    [AvaloniaFact]
    public async Task FactoryPrepDataThatCannotBeReadShowsTheErrorAndNotTheLastNumbers()
    {
        // No display answers and no Spark login: the serial and the record cannot be read.
        SparkTeamClient.SharedSparkClient.RequestLogout();
        var main = ShowApp();
        main.Connections.OpenSettings();
        // Stale numbers are preset so the test sees the failed read does not open the panel with
        // them.
        main.Connections.FactoryInfo = new ManufacturingInfo { MacAddress = "02:00:00:00:00:01", PartNumber = "PN-OLD", SerialNumber = "SN-OLD" };

        main.Connections.ShowFactoryPrepData();
        // Waits for either outcome, so a wrong one ends the wait as soon as it shows.
        await Until(() => main.Connections.ShowFactoryPrep || main.Dialog.DialogVisible, 30);
        Assert.False(main.Connections.ShowFactoryPrep);
        Assert.True(main.Dialog.DialogVisible);
        // Closes the error dialog so no dialog is left open.
        main.Dialog.AcceptMessage();
    }

    /// <summary>
    /// The app's file dialogs on the headless platform (CustomerToolsApp): a file or folder picker picks <see cref="File"/>, when set,
    /// and as desktop lifetime it gives the app's dialogs their window.
    /// </summary>
    public class Picker : DispatchProxy
    {
        /// <summary>
        /// Inside Picker, File means this path, not System.IO.File; null makes the pickers return
        /// empty lists.
        /// </summary>
        internal static new string File;
        internal static Avalonia.Controls.Window Window;
        /// <summary>
        /// Application keeps its lifetime in this private field; writing it by reflection is how
        /// Picking installs and removes the proxy.
        /// </summary>
        static readonly FieldInfo lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The headless app has no desktop lifetime, which the app's file dialogs need, and takes none once set up:
        /// this one stands until the result is disposed, and its pickers pick file.
        /// </summary>
        internal static IDisposable Picking(string file)
        {
            File = file;
            // Create makes a proxy implementing the interface whose calls all go through Invoke
            // below.
            lifetime.SetValue(Application.Current, Create<IClassicDesktopStyleApplicationLifetime, Picker>());
            return new Picked();
        }

        /// <summary>
        /// Disposing clears the lifetime and the file, so later tests see the headless app without
        /// pickers.
        /// </summary>
        sealed class Picked : IDisposable
        {
            public void Dispose()
            {
                lifetime.SetValue(Application.Current, null);
                File = null;
            }
        }

        /// <summary>
        /// DispatchProxy routes every interface call here by method name, so one Picker class
        /// serves as lifetime, storage provider, file and folder; property getters arrive as get_
        /// names, and any other call returns null.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
        {
            "CreateProvider" => Create<IStorageProvider, Picker>(),
            "get_CanOpen" or "get_CanPickFolder" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(File == null ? [] : [Create<IStorageFile, Picker>()]),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(File == null ? [] : [Create<IStorageFolder, Picker>()]),
            "get_Path" => new Uri(File),
            "get_Name" => Path.GetFileName(File),
            "get_MainWindow" => Window,
            _ => null,
        };
    }

    [AvaloniaFact]
    public async Task InstallApplicationLoadsThePickedPackageOntoADisplayRunningTheInstaller()
    {
        // A display running the installer: SystemService started by the installer UI's program file.
        var installer = Path.Combine(AppContext.BaseDirectory, "Tallelor.Installer.UI");
        // Copying the test executable under the installer UI's name makes the display report the
        // installer.
        File.Copy(Cli.ExePath, installer, true);
        var folder = Cli.TempFolder();
        File.WriteAllText(Path.Combine(folder, "services.json"), "{\"services\":[{\"serviceName\":\"SystemService\",\"listenAddress\":\"tcp://127.0.0.2:5001\",\"connectionAddress\":\"tcp://127.0.0.2:5001\"}]}");
        // 300000 random bytes, so the MD5 checked at the end can only match this package.
        var application = RandomNumberGenerator.GetBytes(300000);
        var package = Path.Combine(folder, "app.opv");
        File.WriteAllBytes(package, application);
        var done = Path.Combine(folder, "done");
        var info = new ProcessStartInfo(Cli.DeviceRun) { RedirectStandardOutput = true, WorkingDirectory = folder };
        // bash runs the installer ("$0") with --StartServices services.json in the background,
        // waits for the done file, prints the MD5 of each file in the watcher folder, then kills
        // the service ($!).
        foreach (var arg in new[] { "bash", "-c", $"\"$0\" \"$@\" & until [ -e {done} ]; do sleep 0.2; done; md5sum /usr/local/Tallelor/watcher/*; kill -9 $!", installer, "--StartServices", "services.json" })
            info.ArgumentList.Add(arg);
        using var services = Process.Start(info);
        // Collected throughout, because the checksum lines are only printed after done is written
        // in finally.
        var device = services.StandardOutput.ReadToEndAsync();
        try
        {
            // Disposed at the end of the try block, so the lifetime is removed before the service
            // is stopped.
            using var picking = Picker.Picking(package);
            var main = ShowApp();
            main.ActiveConnection.Connection = main.Connections.ConnectionList.Single(x => x.Description == "Display");
            main.InitUI();
            // The installer flag arrives after connecting, so it is polled.
            await Until(() => main.ActiveConnection.IsInstaller);
            Assert.True(main.ActiveConnection.IsInstaller, "the display does not report the installer");

            main.Connections.OpenSettings();
            // The profile's family must be the one the display reports: this machine's, under the device stand-in.
            main.Connections.EditConfigurationInfo.PlatformFamily = main.ActiveConnection.ConnectedHardwareInfo.PlatformFamily;
            main.Connections.InstallApplication();
            // Waits for the install to take the bar first; otherwise the bar-free wait after it
            // would pass at once.
            await Until(() => main.ProgressVisible, 10);
            await Until(() => !main.ProgressVisible, 120);
            Assert.True(main.Console.ConsoleOutput.Contains("Package Load Completed"), main.Console.ConsoleOutput);
            Assert.Contains("Finished File Transfer for File:", main.Console.ConsoleOutput);
        }
        finally
        {
            // Ends the bash loop so the checksums are printed and the service is killed.
            File.WriteAllText(done, "");
            // Allows 30 s for that; otherwise the whole process tree is killed.
            if (!services.WaitForExit(30000)) services.Kill(true);
        }
        // md5sum prints lowercase hex, two spaces and the path; the package must have been stored
        // as autoload.opv.
        Assert.Contains(Convert.ToHexStringLower(MD5.HashData(application)) + "  /usr/local/Tallelor/watcher/autoload.opv", device.Result);
    }

    [AvaloniaFact]
    public async Task FlashBspDownloadsTheFamilysFirmwareFromSparkAndFlashesIt()
    {
        _ = new PluginsTests(spark); // uploads the firmware release, once a run
        // Logs the shared client in directly, so the app starts already logged in.
        SparkTeamClient.SharedSparkClient.LoginToSpark(spark.Url, SparkEndPointType.Teams, SecurityGroopType.Account, SparkStandIn.Login, SecureLocalStrings.ToSecureString(SparkStandIn.Password));
        var firmware = CustomerToolPaths.GetToolPath("Firmware");
        // Removing the firmware cache forces a fresh download, which the 100 percent check below
        // relies on.
        if (Directory.Exists(firmware)) Directory.Delete(firmware, true);
        var main = ShowApp();
        // Points the flash tool at the repository's programmer stub.
        main.Settings.STMExecutable = Path.Combine(Cli.RepoRoot, "stubs", "stm32", "STM32_Programmer_CLI");
        main.Connections.OpenSettings();

        main.Connections.FlashBSP();
        // The dialog is awaited first; the assertion message then shows its text and the console
        // if the flash failed.
        await Until(() => main.Dialog.DialogVisible, 120);
        Assert.True(main.Console.ConsoleOutput.Contains("Flashing service completed successfully"), main.Dialog.DialogText + main.Console.ConsoleOutput);
        // The flash layout is read from the archive extracted under the firmware folder.
        Assert.Contains("Flash layout: " + Path.Combine(firmware, "TempExtract", "image.tsv"), main.Console.ConsoleOutput);
        Assert.Equal(100, main.Connections.DownloadPercent);
        // Accepting the dialog lets the job finish, after which the ready line is checked.
        main.Dialog.AcceptMessage();
        await Until(() => !main.ProgressVisible, 30);
        Assert.Contains("Image Installed and device ready for Prep", main.Console.ConsoleOutput);
    }

    [AvaloniaFact]
    public async Task FlashBspReportsAFlashThatFailsAsFailed()
    {
        _ = new PluginsTests(spark); // uploads the firmware release, once a run
        SparkTeamClient.SharedSparkClient.LoginToSpark(spark.Url, SparkEndPointType.Teams, SecurityGroopType.Account, SparkStandIn.Login, SecureLocalStrings.ToSecureString(SparkStandIn.Password));
        var main = ShowApp();
        // The programmer finds the unit, but its write fails.
        var programmer = Path.Combine(Cli.TempFolder(), "STM32_Programmer_CLI");
        // With -l (listing) the stub runs, so the unit is found; any other call prints an error
        // and exits 1, failing the write.
        File.WriteAllText(programmer, $"#!/bin/sh\n[ \"$1\" = -l ] && exec '{Path.Combine(Cli.RepoRoot, "stubs", "stm32", "STM32_Programmer_CLI")}' \"$@\"\necho 'Error: write failed'\nexit 1\n");
        File.SetUnixFileMode(programmer, (UnixFileMode)0b111_101_101);
        main.Settings.STMExecutable = programmer;
        main.Connections.OpenSettings();

        main.Connections.FlashBSP();
        // Waits for either the success dialog or the failure text, so a failure does not wait out
        // the full 120 s.
        await Until(() => main.Dialog.DialogVisible || main.Console.ConsoleOutput.Contains("Installation failed"), 120);
        // In the passing flash test this dialog came with success; here it must not appear.
        Assert.False(main.Dialog.DialogVisible, main.Console.ConsoleOutput);
        await Until(() => !main.ProgressVisible, 30);
        Assert.DoesNotContain("Image Installed", main.Console.ConsoleOutput);
    }

    [AvaloniaFact]
    public void DependenciesListMissingAndMismatchedPlatformSupport()
    {
        var main = ShowApp();
        main.Connections.OpenSettings();
        var deps = main.Connections.Deps;
        // With no support package on disk, the dependency list must name it as missing.
        Assert.False(deps.HasDependencies);
        Assert.Contains($"- {PlatformFamily.OpenViewLinux} Platform Support Package.", deps.MissingDependenciesText);

        // A support package of another major.minor than the tool's is listed as the wrong version.
        var support = main.GetPlatformPath(PlatformFamily.OpenViewLinux);
        Directory.CreateDirectory(support);
        // Version 0.1.0 is taken as a different major.minor from the tool's.
        File.WriteAllText(Path.Combine(support, "OpenViewLinux_TargetSupport.zip.customertools.version"), "0.1.0");
        // Setting the edited profile again is done before the check, so the listing is read after
        // the selection changes.
        main.Connections.EditConfigurationInfo = main.Connections.ConnectionList[0];
        Assert.Contains($"- {PlatformFamily.OpenViewLinux} Platform Support Package (Wrong Version).", deps.MissingDependenciesText);
        // Removed so later tests find no support package.
        Directory.Delete(support, true);
    }

    [AvaloniaFact]
    public async Task StatusBarPollsTheDisplayShowsDetailsStopsStreamsJournalsAndReboots()
    {
        using var display = new PrepTests.Display();
        var folder = Cli.TempFolder();
        File.WriteAllText(Path.Combine(folder, "services.json"), "{\"services\":[{\"serviceName\":\"SystemService\",\"listenAddress\":\"tcp://127.0.0.2:5001\",\"connectionAddress\":\"tcp://127.0.0.2:5001\"}]}");
        // The device log is where the test later finds the systemctl and reboot commands.
        using var services = Cli.Start(folder, new Dictionary<string, string> { ["DEVICE_LOG"] = display.Log }, "--StartServices", "services.json");
        var serviceOutput = new StringBuilder();
        // The output events come on other threads, so the buffer is locked; it is shown if the
        // connection check fails.
        services.OutputDataReceived += (_, e) => { lock (serviceOutput) serviceOutput.AppendLine(e.Data); };
        services.ErrorDataReceived += (_, e) => { lock (serviceOutput) serviceOutput.AppendLine(e.Data); };
        services.BeginOutputReadLine();
        services.BeginErrorReadLine();
        try
        {
            var main = ShowApp();
            main.ActiveConnection.Connection = main.Connections.ConnectionList.Single(x => x.Description == "Display");
            // Index 0 is the seeded Display profile, whose key is then pointed at the display's
            // own id_rsa.
            main.Connections.EditConfigurationInfo = main.Connections.ConnectionList[0];
            main.Connections.EditConfigurationInfo.PrivateKeyFile = Path.Combine(display.Folder, "id_rsa");
            main.InitUI();
            await Until(() => main.ActiveConnection.IsConnected, 60);
            Assert.True(main.ActiveConnection.IsConnected, serviceOutput.ToString());
            // SteelBlue is the connected colour of the status bar.
            Assert.Equal(Brushes.SteelBlue, main.ActiveConnection.ConnectionColor);
            Assert.StartsWith("Connected to Display", main.ActiveConnection.ConnectionDescription);

            main.ActiveConnection.ShowConnectionDetails();
            // The details view is pushed as the popup's last child.
            Assert.IsType<ConnectionDetailsView>(main.Popup.PopupUserControl.Children.Last());
            main.ActiveConnection.ClosePopup();

            main.ActiveConnection.StopApplication();
            await Until(() => !main.ProgressVisible);
            Assert.Contains("systemctl", File.ReadAllText(display.Log));

            // The journal's lines reach the console (bound to the view) on the UI thread.
            var offUiThread = false;
            // Flags any console change raised from a thread other than the UI thread.
            PropertyChangedEventHandler onConsole = (_, _) => offUiThread |= !Dispatcher.UIThread.CheckAccess();
            main.Console.PropertyChanged += onConsole;
            main.Console.FetchApplicationJournal();
            // The journal streams until cancelled; it is stopped once the stop line has arrived.
            await Until(() => main.Console.ConsoleOutput.Contains("stop Tallelor.Application"), 20);
            main.Cancel();
            await Until(() => !main.ProgressVisible, 20);
            main.Console.PropertyChanged -= onConsole;
            // Checked after unsubscribing, so the flag covers only the journal's output.
            Assert.False(offUiThread);
            Assert.Contains("stop Tallelor.Application", main.Console.ConsoleOutput);
            Assert.Contains("Watch Application Journal Ended", main.Console.ConsoleOutput);

            // Waits until the status bar shows a connection again before asking for the reboot.
            await Until(() => main.ActiveConnection.IsConnected, 20);
            main.ActiveConnection.RebootDisplay();
            await Until(() => File.ReadAllText(display.Log).Contains("reboot"), 20);
            Assert.Contains("reboot", File.ReadAllText(display.Log));
        }
        finally
        {
            // Kills the whole process tree even when the test fails, then waits so the port is
            // free for the next test.
            services.Kill(true);
            services.WaitForExit();
        }
    }
}
