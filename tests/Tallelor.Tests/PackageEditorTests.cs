/*
 * Drives Customer Tools in a headless Avalonia window through the MainViewModel that the window's
 * view creates. NewPackage repeats the app's own popup steps to create a package in a temporary
 * folder. The tests then edit, save, reopen, install an SDK or generate an .opv, and check both
 * view-model state and files on disk. Some jobs finish later on the UI dispatcher, so Until runs
 * pending UI jobs while it polls a condition. File-picker answers come from DisplaysTests.Picker,
 * which ShowApp binds to the new window.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Tallelor.CustomerTools;
using Tallelor.CustomerTools.Views;
using Tallelor.Installer;
using Tallelor.System;

namespace Tallelor.Tests;

/// <summary>
/// Customer Tools package jobs (new, open, edit and save, generate) through the app's view models.
/// </summary>
public class PackageEditorTests
{
    /// <summary>
    /// The app's own new-package steps: pick a type, name it; the folder is what the dialog returns.
    /// </summary>
    internal static string NewPackage(MainViewModel main, string name, ApplicationType type = ApplicationType.Dotnet, string folder = null)
    {
        // Without a folder, a new temporary one is used. The returned path is that folder plus the
        // name with ".PackageInfo.json" appended.
        folder ??= Cli.TempFolder();
        main.OpenNewPackage();
        // After OpenNewPackage the root popup must be a NewPackageView, and its DataContext holds
        // the type choices.
        var choices = (NewPackageViewModel)Assert.IsType<NewPackageView>(main.Popup.RootPopup).DataContext;
        choices.SelectedType = type;
        // Next adds a NewItemView as the last popup child, and the package name is typed into it
        // before CreatePackage.
        choices.Next();
        ((NewItemViewModel)Assert.IsType<NewItemView>(main.Popup.PopupUserControl.Children.Last()).DataContext).ItemText = name;
        choices.CreatePackage(folder);
        return Path.Combine(folder, name + ".PackageInfo.json");
    }

    /// <summary>
    /// The app's window, whose MainView creates the MainViewModel, so the editor's views bind to what the jobs do.
    /// </summary>
    internal static MainViewModel ShowApp()
    {
        var window = new MainWindow();
        // Showing the window is what gets MainView to create and attach the MainViewModel read
        // below.
        window.Show();
        // The picker helper needs this window to answer file-picker requests.
        DisplaysTests.Picker.Window = window;
        return (MainViewModel)window.DataContext;
    }

    internal static async Task Until(Func<bool> done, int seconds = 30)
    {
        // Each round runs pending UI jobs and then sleeps 50 ms, so 30 s allows about 600 rounds.
        // At the deadline it returns without throwing, so callers assert afterwards where a
        // timeout must fail.
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end;)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    [AvaloniaFact]
    public void NewPackageIsWrittenOpenedAndListed()
    {
        var main = ShowApp();
        var path = NewPackage(main, "Pump", ApplicationType.Cpp);

        Assert.True(File.Exists(path));
        Assert.Equal(path, main.SelectedPackage.PackageInfoPath);
        Assert.Equal(ApplicationType.Cpp, main.SelectedPackage.PackageInfo.ApplicationType);
        Assert.Equal(path, main.RecentItems[0].FilePath);
        // Creating the package closes every popup.
        Assert.Empty(main.Popup.PopupUserControl.Children);
    }

    [AvaloniaFact]
    public async Task OpenFromRecentListAndOfferRemovalOfAMissingFile()
    {
        var main = ShowApp();
        var gone = NewPackage(main, "Gone");
        var kept = NewPackage(main, "Kept");
        main.PromptSave();
        File.Delete(gone);

        main.OpenPackage();
        Assert.IsType<OpenPackageView>(main.Popup.RootPopup);
        main.SelectedProject = main.RecentItems.First(x => x.FilePath == kept);
        main.OpenExisting();
        Assert.Equal(kept, main.SelectedPackage.PackageInfoPath);

        main.SelectedProject = main.RecentItems.First(x => x.FilePath == gone);
        main.OpenExisting();
        // Opening a recent entry whose file was deleted shows the File Not Found dialog.
        Assert.Equal("File Not Found", main.Dialog.DialogTitle);
        main.Dialog.AcceptMessage();
        // Accepting the dialog removes the entry from the recent list, but not synchronously, so
        // the UI jobs are pumped until it is gone.
        await Until(() => main.RecentItems.All(x => x.FilePath != gone));
        Assert.DoesNotContain(main.RecentItems, x => x.FilePath == gone);
    }

    [AvaloniaFact]
    public async Task EditDotNetStoryboardAndCppThenSave()
    {
        var main = ShowApp();
        var folder = Cli.TempFolder();
        var path = NewPackage(main, "Dash", folder: folder);
        // The Storyboard_Engine folder gets a single version subfolder, 7.1. The targets file
        // points at that Storyboard folder and still names version 7.0.
        var engines = Path.Combine(folder, "Storyboard", "Storyboard_Engine");
        Directory.CreateDirectory(Path.Combine(engines, "7.1"));
        Directory.CreateDirectory(Path.Combine(folder, "App"));
        var targets = Path.Combine(folder, "App", "Storyboard.Build.targets");
        File.WriteAllText(targets, $"<Project><PropertyGroup><StoryboardProgramFolder>{Path.Combine(folder, "Storyboard")}</StoryboardProgramFolder>" +
            "<StoryboardAppName>Dash</StoryboardAppName><StoryboardProjectFolder>Gui</StoryboardProjectFolder><StoryboardVersion>7.0</StoryboardVersion></PropertyGroup></Project>");
        var package = main.SelectedPackage;

        package.DotNetViewModel.ProjectPath = Path.Combine("App", "App.csproj");
        // Once the project path points into App, the Storyboard view model lists the version
        // folders under Storyboard_Engine, and here that is only 7.1.
        Assert.Equal(new[] { "7.1" }, package.StoryboardViewModel.StoryboardVersions);
        package.StoryboardViewModel.StoryboardVersion = "7.1";
        package.PackageDescription = "Edited";
        main.SavePackage();

        // Saving clears the pending-change state.
        Assert.False(main.CheckForPackageChanges());
        // The project path is stored with a forward slash even though it was built with
        // Path.Combine.
        Assert.Contains("App/App.csproj", File.ReadAllText(path));
        // Saving also writes the chosen Storyboard version back into the targets file.
        Assert.Contains("<StoryboardVersion>7.1</StoryboardVersion>", File.ReadAllText(targets));
        // The recent entry shows the description with the version in parentheses, here 1.0.0.
        Assert.Equal("Edited (1.0.0)", main.RecentItems[0].Description);

        // Each of the two families gets CommandLine and SDK folders, each holding a marker text
        // file. PlatformSupport below does the same.
        foreach (var family in new[] { PlatformFamily.OpenViewLinux, PlatformFamily.Windows64 })
            foreach (var part in new[] { "CommandLine", "SDK" })
            {
                Directory.CreateDirectory(Path.Combine(main.GetPlatformPath(family), part));
                File.WriteAllText(Path.Combine(main.GetPlatformPath(family), part, part + ".txt"), part);
            }
        package.CppViewModel.ProjectPath = ".";
        package.CppViewModel.InstallSDK();
        // InstallSDK finishes in the background, so the test waits for the framework info file.
        // With ProjectPath ".", everything lands under the package folder.
        await Until(() => File.Exists(Path.Combine(folder, "Tallelor.Client.Shared", "TallelorFrameworkInfo.json")));
        Assert.True(File.Exists(Path.Combine(folder, "Tallelor.Client.Shared", "Windows64", "SDK", "SDK.txt")));
        Assert.StartsWith("Installed SDK: ", package.CppViewModel.InstalledFramework);
    }

    static void PlatformSupport(MainViewModel main, params PlatformFamily[] families)
    {
        foreach (var family in families)
            foreach (var part in new[] { "CommandLine", "SDK" })
            {
                Directory.CreateDirectory(Path.Combine(main.GetPlatformPath(family), part));
                File.WriteAllText(Path.Combine(main.GetPlatformPath(family), part, part + ".txt"), part);
            }
    }

    [AvaloniaFact]
    public async Task SdkIsInstalledIntoTheChosenProjectFolder()
    {
        var main = ShowApp();
        var folder = Cli.TempFolder();
        NewPackage(main, "Native", ApplicationType.Cpp, folder);
        PlatformSupport(main, PlatformFamily.OpenViewLinux, PlatformFamily.Windows64);
        Directory.CreateDirectory(Path.Combine(folder, "Cpp"));
        var cpp = main.SelectedPackage.CppViewModel;

        // A relative ProjectPath is resolved against the package folder. The checks below show the
        // SDK goes into Cpp and not into the package root.
        cpp.ProjectPath = "Cpp";
        cpp.InstallSDK();
        await Until(() => File.Exists(Path.Combine(folder, "Cpp", "Tallelor.Client.Shared", "TallelorFrameworkInfo.json")));
        Assert.True(File.Exists(Path.Combine(folder, "Cpp", "Tallelor.Client.Shared", "Windows64", "SDK", "SDK.txt")));
        Assert.False(Directory.Exists(Path.Combine(folder, "Tallelor.Client.Shared")));
        Assert.StartsWith("Installed SDK: ", cpp.InstalledFramework);
    }

    [AvaloniaFact]
    public async Task SdkInstallWithoutWindowsSupportIsNotReportedComplete()
    {
        var main = ShowApp();
        NewPackage(main, "Half", ApplicationType.Cpp);
        PlatformSupport(main, PlatformFamily.OpenViewLinux);
        // Any Windows64 support folder already present, for example from another test, is deleted
        // so that only OpenViewLinux support exists.
        if (Directory.Exists(main.GetPlatformPath(PlatformFamily.Windows64))) Directory.Delete(main.GetPlatformPath(PlatformFamily.Windows64), true);
        var cpp = main.SelectedPackage.CppViewModel;

        cpp.ProjectPath = ".";
        cpp.InstallSDK();
        // The test waits first for the missing-Windows64 message and then for the progress
        // indicator to hide. Only then is it checked that completion was never reported.
        await Until(() => main.Console.ConsoleOutput.Contains("Could not find target support for Windows64"));
        await Until(() => !main.ProgressVisible);
        Assert.DoesNotContain("SDK Install Complete", main.Console.ConsoleOutput);
    }

    [AvaloniaFact]
    public async Task BrowsingWithUnsavedChangesAsksFirstThenOpensThePickedPackage()
    {
        var main = ShowApp();
        var picked = NewPackage(main, "Picked");
        var edited = NewPackage(main, "Edited");
        // Renaming leaves the package with unsaved changes, which triggers the save prompt when
        // browsing.
        main.SelectedPackage.PackageName = "Renamed";

        // Inside this scope the picker answers with picked.
        using (DisplaysTests.Picker.Picking(picked))
        {
            main.BrowsePackage();
            // The save prompt appears asynchronously, before any file is picked.
            await Until(() => main.Dialog.DialogVisible);
            Assert.Equal("Save Package", main.Dialog.DialogTitle);
            main.Dialog.AcceptMessage();
            await Until(() => main.SelectedPackage?.PackageInfoPath == picked);
        }
        Assert.Equal(picked, main.SelectedPackage?.PackageInfoPath);
        // Accepting the prompt saved the edited package before the picked one was opened.
        Assert.Contains("\"packageName\": \"Renamed\"", File.ReadAllText(edited));
    }

    [AvaloniaFact]
    public async Task StoryboardExportFolderIsPickedSavedAndReadBack()
    {
        var main = ShowApp();
        var folder = Cli.TempFolder();
        var path = NewPackage(main, "Export", folder: folder);
        Directory.CreateDirectory(Path.Combine(folder, "App"));
        // The targets file starts with an empty export folder element for the view model to fill.
        File.WriteAllText(Path.Combine(folder, "App", "Storyboard.Build.targets"), "<Project><PropertyGroup><StoryboardProgramFolder /><StoryboardAppName>Dash</StoryboardAppName>" +
            "<StoryboardProjectFolder>Gui</StoryboardProjectFolder><StoryboardVersion>7.0</StoryboardVersion><StoryboardExportFolder /></PropertyGroup></Project>");
        main.SelectedPackage.DotNetViewModel.ProjectPath = Path.Combine("App", "App.csproj");
        using (DisplaysTests.Picker.Picking(Path.Combine(folder, "Export")))
        {
            main.SelectedPackage.StoryboardViewModel.SetStoryboardExportFolder();
            // The export folder is set asynchronously to whatever the picker returned.
            await Until(() => main.SelectedPackage.StoryboardViewModel.StoryboardExportFolder == DisplaysTests.Picker.File);
        }
        main.SavePackage();

        // Closing and reopening from the recent list proves the folder is read back from disk and
        // not kept in memory.
        main.PromptSave();
        main.OpenPackage();
        main.SelectedProject = main.RecentItems.First(x => x.FilePath == path);
        main.OpenExisting();
        Assert.Equal(Path.Combine(folder, "Export"), main.SelectedPackage.StoryboardViewModel.StoryboardExportFolder);
    }

    [AvaloniaFact]
    public async Task ClosingWithUnsavedChangesAsksToSave()
    {
        var main = ShowApp();
        var path = NewPackage(main, "Unsaved");
        Assert.False(main.CheckForPackageChanges());

        main.SelectedPackage.PackageName = "Renamed";
        Assert.True(main.CheckForPackageChanges());
        main.PromptSave();
        Assert.Equal("Save Package", main.Dialog.DialogTitle);
        main.Dialog.AcceptMessage();

        // Accepting the dialog saves and then closes the package, and SelectedPackage becomes null
        // once the UI jobs have run.
        await Until(() => main.SelectedPackage == null);
        Assert.Null(main.SelectedPackage);
        Assert.Contains("\"packageName\": \"Renamed\"", File.ReadAllText(path));
    }

    [AvaloniaFact]
    public void ApplicationIdSurvivesSaveAndReopen()
    {
        var main = ShowApp();
        var path = NewPackage(main, "Keyed");
        // The new ID is checked below to be non-empty and to survive a save, close and reopen.
        main.SelectedPackage.SparkViewModel.UpdateApplicationID();
        var id = main.SelectedPackage.ApplicationId;
        main.SavePackage();
        main.PromptSave();

        main.OpenProject(path);
        Assert.NotEqual(Guid.Empty, id);
        Assert.Equal(id, main.SelectedPackage.ApplicationId);
    }

    [AvaloniaFact]
    public async Task GenerateShowsErrorsThenWritesTheOpv()
    {
        var main = ShowApp();
        // The command line the app runs (its platform support folder), here the built one inside the device stand-in.
        var commandLine = main.GetCommandLinePath();
        Directory.CreateDirectory(Path.GetDirectoryName(commandLine));
        // The script execs Cli.DeviceRun with Cli.ExePath and forwards every argument through
        // "$@".
        File.WriteAllText(commandLine, $"#!/bin/sh\nexec '{Cli.DeviceRun}' '{Cli.ExePath}' \"$@\"\n");
        // The application comes from PackageTests and writes its package to the pkg subfolder.
        var folder = PackageTests.CreateApplication();
        main.OpenProject(Path.Combine(folder, "MyApp.PackageInfo.json"));
        var package = main.SelectedPackage;

        package.PackageInfo.PackageOutputDirectory = null;
        package.GeneratePackage();
        // With no output directory, generation stops at a dialog instead of running the command
        // line.
        Assert.Contains("Package Output Directory is empty.", main.Dialog.DialogText);
        main.Dialog.AcceptMessage();

        package.PackageInfo.PackageOutputDirectory = "pkg";
        package.GeneratePackage();
        // Generation gets up to 180 s. The signature line may appear after "completed.", so it is
        // awaited separately.
        await Until(() => main.Console.ConsoleOutput.Contains("completed."), 180);
        Assert.Contains("completed.", main.Console.ConsoleOutput);
        Assert.True(File.Exists(Path.Combine(folder, "pkg", "MyApp.opv")));
        await Until(() => main.Console.ConsoleOutput.Contains("Signature Is Valid:    True"));
        Assert.Contains("Signature Is Valid:    True", main.Console.ConsoleOutput);
    }
}
