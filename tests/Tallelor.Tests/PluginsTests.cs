/*
 * Drives the desktop app's Plugins popup end to end in headless Avalonia against the shared Spark
 * fixture. The first test instance uploads four channels through the CLI, and a static flag keeps
 * later instances from uploading them again. Most tests then log the shared Spark client in, open
 * a MainWindow, point the tool resources at the fixture's URL and wait for the tool list. Helpers
 * select a tool, start an action and poll until the view model reports it idle, pumping the UI
 * dispatcher so queued continuations run; confirmation dialogs are answered the same way.
 */
using System.Diagnostics;
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Tallelor.CustomerTools;
using Tallelor.CustomerTools.ViewModel;
using Tallelor.CustomerTools.Views;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.Security;

namespace Tallelor.Tests;

/// <summary>One Spark stand-in for every test class that needs it: the process trusts one server certificate only.</summary>
[CollectionDefinition("Spark")]
public class SparkCollection : ICollectionFixture<SparkStandIn>
{
}

/// <summary>
/// The Plugins popup of the desktop app, in its own window, against the Spark stand-in: the demos,
/// firmware/SDK, platform support and the app's own tool files are uploaded with the CLI's --UploadToSpark.
/// </summary>
[Collection("Spark")]
public class PluginsTests
{
    /// <summary>
    /// Static, so it outlives the per-test instances xUnit creates; once set, the constructor skips
    /// the uploads. Tests in the "Spark" collection run one at a time, so the check here and the
    /// set at the end of the constructor don't overlap.
    /// </summary>
    static bool seeded;
    readonly SparkStandIn spark;

    public PluginsTests(SparkStandIn spark)
    {
        this.spark = spark;
        if (seeded)
            return;
        Upload("OpenView Demos", ("demo.zip", Zip(("Demo/readme.txt", "demo"))));
        // The SDK's install.sh writes its first argument into sdk-installed, one folder above its
        // own; the install test waits for that marker to name toolchain.sh.
        Upload("OpenView Firmware", ("image-openview.zip", Zip(("image.tsv", "tsv"))),
            ("sdk-openview.zip", Zip(("install.sh", "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/../sdk-installed\"\n"), ("toolchain.sh", "#!/bin/sh\n"))));
        // The CLI is taken from 001_Tallelor/bin/<name>/net10.0, where <name> is the parent folder
        // of this test's output folder, so both come from the same-named build folder.
        var cli = Path.Combine(Cli.RepoRoot, "001_Tallelor", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");
        // Every file of that build folder goes into the zip under CommandLine/; the cast to object
        // fits Zip's (string, object) entries, and because each content is an existing path, Zip
        // copies the file instead of writing the path as text.
        Upload("OpenView Platform Support", ("Ubuntu64_TargetSupport.zip", Zip(Directory.GetFiles(cli).Select(f => ("CommandLine/" + Path.GetFileName(f), (object)f)).ToArray())));
        // LaunchQtCreator.sh touches launched beside itself, the file the launch test waits for.
        Upload("Developer Tools", ("InstallQtCreator.sh", "#!/bin/sh\n"), ("LaunchQtCreator.sh", "#!/bin/sh\ntouch \"$(dirname \"$0\")/launched\"\n"),
            ("stm_installer_linux.zip", Zip(("SetupSTM.linux", "#!/bin/sh\n"))));
        // Set only after all four uploads pass; if one throws, the next test's instance runs the
        // whole seeding again.
        seeded = true;
    }

    /// <summary>
    /// Publishes one channel at version 1.0.0: writes the files into a fresh temp folder, has the
    /// CLI build &lt;channel&gt;.release.json there, then uploads the folder with the fixture's
    /// login. byte[] content is written as bytes and any other content is cast to string, so a
    /// content of another type throws.
    /// </summary>
    void Upload(string channel, params (string Name, object Content)[] files)
    {
        var folder = Cli.TempFolder();
        foreach (var (name, content) in files)
            if (content is byte[] bytes) File.WriteAllBytes(Path.Combine(folder, name), bytes); else File.WriteAllText(Path.Combine(folder, name), (string)content);
        Cli.Run(folder, "--CreateSparkManifest", folder, channel, "1.0.0");
        // The firmware's container is named for the platform it flashes, as PlatformFirmwareTool checks.
        var manifest = Path.Combine(folder, channel + ".release.json");
        // The match relies on the manifest's exact formatting, including the space after the
        // colon; for every channel but the firmware the text isn't found and the file is written
        // back unchanged.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"containerName\": \"OpenView Firmware\"", "\"containerName\": \"OpenViewLinux\""));
        var (code, output) = Cli.Run(folder, spark.Env, "--UploadToSpark", folder, spark.Url, SparkStandIn.Login, SparkStandIn.Password);
        // The CLI's combined output becomes the failure message.
        Assert.True(code == 0, output);
    }

    /// <summary>A zip of (entry, text) or (entry, file path) pairs; entries keep the files' modes.</summary>
    static byte[] Zip(params (string Entry, object Content)[] entries)
    {
        var folder = Cli.TempFolder();
        foreach (var (entry, content) in entries)
        {
            var path = Path.Combine(folder, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Text that names an existing file is copied from that file; any other text is written
            // as the entry's content.
            if (content is string text && !File.Exists(text)) File.WriteAllText(path, text); else File.Copy((string)content, path);
            // Adds the owner's execute bit to every entry while keeping its other mode bits, so
            // the shell scripts stay runnable after extraction.
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        }
        // The zip goes to a second temp folder so it isn't written into the folder it is built
        // from.
        var zip = Path.Combine(Cli.TempFolder(), "out.zip");
        // Entry names are relative to the folder, e.g. Demo/readme.txt, with no base folder above
        // them.
        ZipFile.CreateFromDirectory(folder, zip);
        return File.ReadAllBytes(zip);
    }

    /// <summary>The app's window, logged in to the stand-in, with the Plugins popup open and its list loaded.</summary>
    PluginsViewModel OpenPlugins()
    {
        // Logs in the process-wide shared client before the window is built; tests that log out
        // leave it logged out until this runs again.
        SparkTeamClient.SharedSparkClient.LoginToSpark(spark.Url, SparkEndPointType.Teams, SecurityGroopType.Account, SparkStandIn.Login, SecureLocalStrings.ToSecureString(SparkStandIn.Password));
        var window = new MainWindow();
        window.Show();
        var plugins = ((MainViewModel)window.DataContext).Plugins;
        // The tool files' host is the stand-in of this run.
        foreach (var resource in plugins.PlatformInfo.SelectMany(p => p.Tools).SelectMany(t => t.Resources ?? []))
            resource.DownloadPath = resource.DownloadPath.Replace("localhost:44395", spark.Url);
        plugins.OpenPopup();
        // Opening the popup starts the list search; waiting pumps the dispatcher, and the extra
        // RunJobs flushes work queued by the last completion before the list is read.
        WaitFor(() => plugins.ToolListDownloaded);
        Dispatcher.UIThread.RunJobs();
        return plugins;
    }

    /// <summary>
    /// Polls done, pumping queued UI-thread jobs between checks so continuations posted to the
    /// dispatcher can run; checks every 50 ms and fails the test with "timed out" after 60 seconds.
    /// A condition already true returns at once without pumping.
    /// </summary>
    static void WaitFor(Func<bool> done)
    {
        for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Single fails the test when the current profile and platform list the name zero times or more
    /// than once.
    /// </summary>
    static TorviNixToolBase Tool(PluginsViewModel plugins, string name) => plugins.SelectedDownloads.Single(t => t.Name == name);

    static void Download(PluginsViewModel plugins, string name)
    {
        plugins.SelectedTool = Tool(plugins, name);
        plugins.DownloadTool();
        // The wait ends as soon as DownloadInProgress reads false; the callers check whether the
        // download finished, failed or was canceled.
        WaitFor(() => !plugins.DownloadInProgress);
    }

    static void Answer(PluginsViewModel plugins, bool yes)
    {
        // Dialogs live on the main view model, reached through IToolViewModel; the wait covers a
        // dialog that appears only after queued UI work runs.
        var dialog = ((IToolViewModel)plugins).MainViewModel.Dialog;
        WaitFor(() => dialog.DialogVisible);
        if (yes) dialog.AcceptMessage(); else dialog.CancelMessage();
    }

    [AvaloniaFact]
    public void PluginsListTheToolsOfTheSelectedProfileAndPlatform()
    {
        var plugins = OpenPlugins();

        // Three profiles, two platforms and the C# profile selected by default; names are sorted
        // before comparing so list order doesn't matter.
        Assert.Equal(3, plugins.ProfileDefinitions.Count);
        Assert.Equal(["OpenView", "OpenView Pro"], plugins.PlatformInfo.Select(p => p.Name));
        Assert.Equal(PluginsViewModel.profileCSharp, plugins.SelectedProfile.ProfileTag);
        Assert.Equal(["OpenView Demos", "OpenView Firmware (Firmware)", "STM Flash Tools"], plugins.SelectedDownloads.Select(t => t.Name).Order());

        // Switching to C++ adds the toolchain and platform support and drops the demos.
        plugins.SelectedProfile = plugins.ProfileDefinitions.Single(p => p.ProfileTag == PluginsViewModel.profileCPP);
        Assert.Equal(["OpenView Firmware (C++ Toolchain)", "OpenView Firmware (Firmware)", "STM Flash Tools", "Ubuntu64 TargetSupport"],
            plugins.SelectedDownloads.Select(t => t.Name).Order());
        // On the second platform only the STM tools remain, so the single name needs no sorting.
        plugins.SelectedPlatformSupport = plugins.PlatformInfo[1];
        Assert.Equal(["STM Flash Tools"], plugins.SelectedDownloads.Select(t => t.Name));
    }

    [AvaloniaFact]
    public void DownloadOneToolThenAllThenRemove()
    {
        var plugins = OpenPlugins();
        var demos = Path.Combine(CustomerToolPaths.GetToolPath("Demos"));

        Download(plugins, "STM Flash Tools");
        Assert.Equal(100, plugins.DownloadPercent);
        Assert.True(File.Exists(Path.Combine(CustomerToolPaths.GetToolPath("DeveloperTools"), "STM_Flash_Tools", "stm_installer_linux.zip")));
        Assert.True(Tool(plugins, "STM Flash Tools").IsDownloaded);

        // DownloadAll asks for confirmation first; the wait then covers every tool of the C#
        // profile, including the one already downloaded.
        plugins.DownloadAll();
        Answer(plugins, true);
        WaitFor(() => plugins.SelectedDownloads.All(t => t.IsDownloaded) && !plugins.DownloadInProgress);
        Assert.True(File.Exists(Path.Combine(demos, "demo.zip")));
        // The version file records 1.0.0, the version every channel was given in Upload.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(demos, "Demos.customertools.version")));

        plugins.SelectedTool = Tool(plugins, "OpenView Demos");
        // Removal also asks first and finishes asynchronously, hence the wait on the directory.
        plugins.RemoveTool();
        Answer(plugins, true);
        WaitFor(() => !Directory.Exists(demos));
        Assert.False(plugins.SelectedTool.IsDownloaded);
    }

    [AvaloniaFact]
    public void PlatformSupportIsExtractedWhereTheAppFindsTheCommandLine()
    {
        var plugins = OpenPlugins();
        // Platform support is listed only under the C++ profile.
        plugins.SelectedProfile = plugins.ProfileDefinitions.Single(p => p.ProfileTag == PluginsViewModel.profileCPP);

        Download(plugins, "Ubuntu64 TargetSupport");

        var commandLine = ((IToolViewModel)plugins).MainViewModel.GetCommandLinePath();
        // The CLI must resolve inside the extracted support:
        // PlatformSupport/Ubuntu64_TargetSupport/CommandLine/Tallelor.CommandLine.
        Assert.Equal(Path.Combine(CustomerToolPaths.GetToolPath("PlatformSupport"), "Ubuntu64_TargetSupport", "CommandLine", "Tallelor.CommandLine"), commandLine);
        Assert.True(File.Exists(commandLine));
        // Two folders up from the CLI is Ubuntu64_TargetSupport; the downloaded zip must not be
        // left there after extraction.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(commandLine)), "Ubuntu64_TargetSupport.zip")));
        Assert.True(Tool(plugins, "Ubuntu64 TargetSupport").IsDownloaded);
    }

    [AvaloniaFact]
    public void InstallRunsTheSdkScriptAndLaunchProfileRunsQtCreator()
    {
        var plugins = OpenPlugins();
        // Stands in for sudo: runs the command as this user.
        var bin = Cli.TempFolder();
        File.WriteAllText(Path.Combine(bin, "sudo"), "#!/bin/sh\nexec \"$@\"\n");
        // Owner read, write and execute; group and others read and execute.
        File.SetUnixFileMode(Path.Combine(bin, "sudo"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so the shim goes first and the old value is restored in finally
        // even when a step fails.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            plugins.SelectedProfile = plugins.ProfileDefinitions.Single(p => p.ProfileTag == PluginsViewModel.profileCPP);
            Download(plugins, "OpenView Firmware (C++ Toolchain)");
            Assert.True(plugins.CanInstall);
            plugins.ShowInstallHelp();
            Assert.True(plugins.InstallHelpVisible);
            plugins.InstallTool();
            var marker = Path.Combine(CustomerToolPaths.GetToolPath("Toolchain"), "sdk-installed");
            // The marker must exist and name toolchain.sh, showing the install ran install.sh with
            // the toolchain script as its argument.
            WaitFor(() => File.Exists(marker) && File.ReadAllText(marker).Contains("toolchain.sh"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // Qt Creator is listed under the WSL profile; the wait is on the launched file its launch
        // script touches.
        plugins.SelectedProfile = plugins.ProfileDefinitions.Single(p => p.ProfileTag == PluginsViewModel.profileWSL);
        Download(plugins, "Qt Creator");
        plugins.LaunchProfile();
        WaitFor(() => File.Exists(Path.Combine(CustomerToolPaths.GetToolPath("DeveloperTools"), "Qt_Creator", "launched")));
    }

    [AvaloniaFact]
    public void CancelStopsTheDownloadAndSaysSo()
    {
        var plugins = OpenPlugins();
        // Cancel follows the start at once, so the firmware zip must not be on disk and the dialog
        // must report the cancellation.
        var firmware = plugins.SelectedTool = Tool(plugins, "OpenView Firmware (Firmware)");

        plugins.DownloadTool();
        plugins.Cancel();
        WaitFor(() => !plugins.DownloadInProgress);

        Assert.False(firmware.IsDownloaded);
        Assert.False(File.Exists(Path.Combine(CustomerToolPaths.GetToolPath("Firmware"), "image-openview.zip")));
        Assert.Contains("canceled", ((IToolViewModel)plugins).MainViewModel.Dialog.DialogText);
    }

    [AvaloniaFact]
    public void FailedDownloadShowsTheError()
    {
        var plugins = OpenPlugins();
        plugins.SelectedProfile = plugins.ProfileDefinitions.Single(p => p.ProfileTag == PluginsViewModel.profileCPP);
        // Logging out after the list has loaded makes the download itself fail; the error dialog
        // prefixes its text with the tool's name.
        SparkTeamClient.SharedSparkClient.RequestLogout();

        Download(plugins, "Ubuntu64 TargetSupport");

        var dialog = ((IToolViewModel)plugins).MainViewModel.Dialog;
        Assert.True(dialog.DialogVisible);
        Assert.Equal("Download Error", dialog.DialogTitle);
        Assert.StartsWith("Ubuntu64 TargetSupport was not downloaded: ", dialog.DialogText);
    }

    [AvaloniaFact]
    public void AFailedSearchEndsTheBusyStateAndLeavesTheListToLoadAgain()
    {
        // Logged out from the start, so both the startup work and the popup's list search fail;
        // each wait needs IsWorking to fall back to false, and ToolListDownloaded stays false so a
        // later open searches again.
        SparkTeamClient.SharedSparkClient.RequestLogout();
        var window = new MainWindow();
        window.Show();
        var main = (MainViewModel)window.DataContext;
        WaitFor(() => !main.IsWorking);

        main.Plugins.OpenPopup();
        WaitFor(() => !main.IsWorking);
        Assert.False(main.Plugins.ToolListDownloaded);
    }
}
