/*
 * Headless Avalonia tests that drive the Customer Tools' view models against the SparkStandIn
 * server shared through the Spark collection. Each test starts with LogIn, which signs the shared
 * SparkTeamClient in and waits for the project list. It then works as a user would: calling
 * commands, typing into popups with Enter, accepting dialogs, and waiting for ResultText with
 * Expect. Until runs pending UI-thread jobs between checks, so work the view models post to the UI
 * can finish while the test waits. Most outcomes are checked a second time on the server through
 * SparkTeamTools or SparkTeamClient. A recording xdg-open shows what the app tried to open.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Tallelor.CustomerTools;
using Tallelor.CustomerTools.Views;
using Tallelor.ServiceFramework;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;
using Tallelor.System;

namespace Tallelor.Tests;

/// <summary>
/// The Customer Tools' Spark jobs (projects, members, applications, devices, keys, subscription,
/// updates, About) through its view models, logged in to the SparkServer stand-in. Programs the app
/// would open (browser, help) are a recording xdg-open on PATH.
/// </summary>
[Collection("Spark")]
public class SparkProjectsTests(SparkStandIn spark)
{
    /// <summary>
    /// Checks done first, so a condition that is already true returns at once. Otherwise it runs
    /// pending UI-thread jobs every 50 ms and fails after 60 s.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
        }
    }

    MainViewModel LogIn()
    {
        // Turned off before MainViewModel is constructed, as the ServiceTests static constructor
        // does for the same clients.
        Tallelor.Services.System.SystemServiceClient.AutoStartEnabled = false;
        Tallelor.Services.Spark.SparkServiceClient.AutoStartEnabled = false;
        // Signs the shared client in with the SparkStandIn account. main.LogIn then loads the
        // projects, and the wait ends when ResultText reads Project Refreshed.
        SparkTeamClient.SharedSparkClient.LoginToSpark(spark.Url, SparkEndPointType.Teams, SecurityGroopType.Account, SparkStandIn.Login, SecureLocalStrings.ToSecureString(SparkStandIn.Password));
        var main = new MainViewModel();
        main.LogIn();
        Until(() => main.TeamsViewModel.ResultText == "Project Refreshed");
        return main;
    }

    /// <summary>Types into the open single-line popup and accepts it.</summary>
    static void Enter(MainViewModel main, string text)
    {
        // Takes the last NewItemView in the popup, which is the one most recently opened. The text
        // is set before Accept so that Accept reads it.
        var item = (NewItemViewModel)main.Popup.PopupUserControl.Children.OfType<NewItemView>().Last().DataContext;
        item.ItemText = text;
        item.Accept();
    }

    static void Expect(MainViewModel main, string result)
    {
        Until(() => main.TeamsViewModel.ResultText == result);
        // Clearing the text makes the next Expect wait for a fresh result. For example, the second
        // of two "Track Changed" results in a row would otherwise match at once.
        main.TeamsViewModel.ResultText = null;
    }

    static SparkTeamViewModel CreateProject(MainViewModel main)
    {
        main.TeamsViewModel.CreateTeam();
        // An 8-character random suffix keeps names apart from projects left by other tests on the
        // shared server.
        Enter(main, "Project " + Guid.NewGuid().ToString("N")[..8]);
        Expect(main, "New Project Added");
        // Closes the dialog shown after the add; the new project is then the selected team.
        main.Dialog.AcceptMessage();
        return main.TeamsViewModel.SelectedTeam;
    }

    /// <summary>An xdg-open first on PATH that records its folder and arguments.</summary>
    static string RecordOpens()
    {
        // A new temp folder on each call, so each test reads its own record file.
        var folder = Cli.TempFolder();
        // Each call of the script appends the working directory and all arguments as one line to
        // the record file.
        File.WriteAllText(Path.Combine(folder, "xdg-open"), $"#!/bin/sh\necho \"$PWD $*\" >> {folder}/opened\n");
        // Marks the script executable so PATH lookup can run it.
        File.SetUnixFileMode(Path.Combine(folder, "xdg-open"), (UnixFileMode)0b111_101_101);
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(folder))
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The record file exists only after the first open, so tests wait on File.Exists.
        return Path.Combine(folder, "opened");
    }

    [AvaloniaFact]
    public void ProjectsAreListedCreatedAndDeletedOnlyByTypingTheirName()
    {
        var main = LogIn();
        var teams = main.TeamsViewModel;
        main.OpenTeams();
        var team = CreateProject(main);
        Assert.Contains(SparkTeamTools.GetTeams(), t => t.TeamName == team.TeamName);

        teams.RemoveTeam();
        // A wrong name must show a dialog and keep the project.
        Enter(main, "DELETE");
        Assert.Equal("Project name did not match, the project was not deleted", main.Dialog.DialogText);
        // Only the exact project name deletes it, checked in the list and on the server.
        Enter(main, team.TeamName);
        Expect(main, "Project Removed.");

        Assert.DoesNotContain(team, teams.Teams);
        Assert.DoesNotContain(SparkTeamTools.GetTeams(), t => t.TeamID == team.Model.TeamID);
    }

    [AvaloniaFact]
    public void DeletingAProjectDeletesTheOneConfirmedWhenTheSelectionMovesOn()
    {
        var main = LogIn();
        var teams = main.TeamsViewModel;
        var confirmed = CreateProject(main);
        var other = CreateProject(main);
        teams.SelectedTeam = confirmed;

        teams.RemoveTeam();
        Enter(main, confirmed.TeamName);
        // The selection moves after the name is confirmed but before the removal finishes. The
        // deletion must still act on the confirmed project, not the newly selected one.
        teams.SelectedTeam = other;
        Expect(main, "Project Removed.");

        Assert.DoesNotContain(confirmed, teams.Teams);
        Assert.Contains(other, teams.Teams);
        Assert.DoesNotContain(SparkTeamTools.GetTeams(), t => t.TeamID == confirmed.Model.TeamID);
        Assert.Contains(SparkTeamTools.GetTeams(), t => t.TeamID == other.Model.TeamID);
    }

    [AvaloniaFact]
    public void RefreshingAProjectDeletedElsewhereSaysSo()
    {
        var main = LogIn();
        var team = CreateProject(main);
        // Removed on the server behind the view model, so its entry becomes stale.
        SparkTeamTools.RemoveTeam(team.Model);

        team.LoadTeam();

        // Reloading must report an error with a message, while the stale entry stays in the list.
        Until(() => main.TeamsViewModel.IsError && main.TeamsViewModel.ResultText != null);
        Assert.Contains(team, main.TeamsViewModel.Teams);
    }

    [AvaloniaFact]
    public void OnlyTheOwnerCanDeleteAProject()
    {
        var main = LogIn();
        var shared = main.TeamsViewModel.Teams.Single(t => t.TeamName == SparkStandIn.SharedProject);
        main.TeamsViewModel.SelectedTeam = shared;

        // The owner rule is checked before anything else: a dialog states it, and no
        // name-confirmation popup opens.
        main.TeamsViewModel.RemoveTeam();

        Assert.Equal("You must be the project owner to delete this project", main.Dialog.DialogText);
        Assert.Empty(main.Popup.PopupUserControl.Children.OfType<NewItemView>());
        Assert.Contains(SparkTeamTools.GetTeams(), t => t.TeamID == shared.Model.TeamID);
    }

    [AvaloniaFact]
    public void MembersAreAddedAndRemoved()
    {
        var main = LogIn();
        var team = CreateProject(main);

        team.AddMember();
        Enter(main, "member@example.com");
        Expect(main, "Member Added");
        team.SelectedTeamMember = team.TeamMembers.Single(m => m.MemberEmailAddress == "member@example.com");
        team.RemoveMember();
        main.Dialog.AcceptMessage();
        Expect(main, "Member Removed");

        // After the removal, only the logged-in account is left as a member on the server.
        Assert.Equal([SparkStandIn.Login], SparkTeamTools.GetTeamMembers(team.Model.TeamID).Select(m => m.MemberEmailAddress));
    }

    [AvaloniaFact]
    public void ApplicationsArePromotedDemotedAndRemoved()
    {
        var main = LogIn();
        var team = CreateProject(main);
        var id = Guid.NewGuid();
        using (var http = new HttpClient())
        {
            // The application is created straight through the server's REST API, using the
            // logged-in session's token.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SparkTeamClient.SharedSparkClient.CurrentAuthorization.Token);
            var root = $"https://{spark.Url}/V1/Teams/Service.svc/Teams/{team.TeamID}/Containers";
            // PUT adds the container to the project; the POST that follows marks it uploaded.
            http.PutAsync(root, new StringContent($"{{\"ContainerID\":\"{id}\",\"ContainerName\":\"App\",\"ContainerVersion\":\"1.0\",\"TrackType\":0}}")).Result.EnsureSuccessStatusCode();
            http.PostAsync($"{root}/{id}", new StringContent("{\"ContainerUploaded\":true}")).Result.EnsureSuccessStatusCode();
        }
        team.LoadApps();
        team.SelectedApplication = team.Applications.Single();

        team.PromoteApplication();
        Expect(main, "Track Changed");
        // Promoting moves the application from Development to Beta on the server, and demoting
        // moves it back.
        Assert.Equal(SparkTrackType.Beta, SparkTeamTools.GetTeamContainers(team.Model.TeamID).Containers.Single().TrackType);
        team.DemoteApplication();
        Expect(main, "Track Changed");
        Assert.Equal(SparkTrackType.Development, SparkTeamTools.GetTeamContainers(team.Model.TeamID).Containers.Single().TrackType);
        team.RemoveApplication();
        main.Dialog.AcceptMessage();
        Expect(main, "Application Removed");

        Assert.Empty(team.Applications);
        Assert.Empty(SparkTeamTools.GetTeamContainers(team.Model.TeamID).Containers);
    }

    [AvaloniaFact]
    public void DevicesArePromotedDemotedRenamedAndRemoved()
    {
        var main = LogIn();
        var team = CreateProject(main);
        // The device is registered straight into the project's development device group.
        SparkTeamClient.SharedSparkClient.ProvisionDevice(new DeviceDTO { DeviceID = Guid.NewGuid(), GroopID = team.Model.DevelopmentDeviceGroup, Description = "Bench" });
        team.LoadDevices();
        team.SelectedDevice = team.Devices.Single();

        // Devices move the other way: demoting from Development gives Beta, and promoting returns
        // to Development.
        team.DemoteDevice();
        Expect(main, "Track Changed");
        Assert.Equal("Beta", team.Devices.Single().Track);
        team.PromoteDevice();
        Expect(main, "Track Changed");
        Assert.Equal("Development", team.Devices.Single().Track);
        team.RenameDevice();
        Enter(main, "Bench 2");
        Expect(main, "Device Renamed");
        Assert.Equal("Bench 2", SparkTeamTools.GetTeamDevices(team.Model.TeamID).Devices.Single().Description);
        team.RemoveDevice();
        main.Dialog.AcceptMessage();
        Expect(main, "Device Removed");

        Assert.Empty(SparkTeamTools.GetTeamDevices(team.Model.TeamID).Devices);
    }

    [AvaloniaFact]
    public void DevelopmentKeysAreCreatedDownloadedAndRemoved()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME points at a temp folder, so key files are written there. The finally restores it
        // even when an assertion fails.
        Environment.SetEnvironmentVariable("HOME", Cli.TempFolder());
        try
        {
            var main = LogIn();
            var team = CreateProject(main);
            team.CreateKey();
            Enter(main, "bench");
            Expect(main, "Key Created");
            var key = team.DevelopmentKeys.Single();
            var files = RemoteLinuxTools.GetKeyFileNames("bench");
            var privateKey = File.ReadAllText(files.PrivateKeyPath);
            // The key counts as local because its files were just written under HOME.
            Assert.True(key.IsLocal);

            // With both local files gone, downloading must restore the identical private key.
            File.Delete(files.PrivateKeyPath);
            File.Delete(files.PublicKeyPath);
            team.SelectedDevelopmentKey = key;
            team.DownloadKey();
            Expect(main, "Key Downloaded");
            Assert.Equal(privateKey, File.ReadAllText(files.PrivateKeyPath));

            team.SelectedDevelopmentKey = team.DevelopmentKeys.Single();
            team.RemoveKey();
            main.Dialog.AcceptMessage();
            Expect(main, "Key Removed");
            // The removal is checked on the server, not only in the list.
            Assert.Empty(SparkTeamTools.GetTeamDevelopmentKeys(team.Model));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [AvaloniaFact]
    public void APaidTierGoesToTheCheckoutAndTheProjectStaysUnpaid()
    {
        var opened = RecordOpens();
        var main = LogIn();
        var team = CreateProject(main);
        var subscription = team.Subscription;
        Assert.Equal("Free", subscription.SubscriptionTier.TierName);

        // The single non-free tier.
        subscription.SelectedTier = subscription.Tiers.Single(t => !t.FreeTier);
        subscription.ChangeSubscription();
        // Changing to a paid tier opens a checkout page through xdg-open instead of changing the
        // tier directly.
        Until(() => File.Exists(opened));
        subscription.Refresh();

        // The checkout URL carries the project id and the tier's price.
        Assert.Contains($"https://{spark.Url}/_billing?team={team.TeamID}&price=price_pro", File.ReadAllText(opened));
        // With no payment made, the project stays Unpaid and MemberControl stays false.
        Assert.Equal(SubscriptionStatus.Unpaid, subscription.SubscriptionStatus);
        Assert.False(team.MemberControl);
    }
    [AvaloniaFact]
    public void UpdatesListFilterShowNotesAndInstallStopsWhenAnsweredNo()
    {
        var release = Cli.TempFolder();
        File.WriteAllText(Path.Combine(release, "openpv.deb"), "installer");
        // Builds a release manifest for version 99.1.0 from a one-file folder.
        Cli.Run(release, "--CreateSparkManifest", release, "OpenPV for Ubuntu", "99.1.0");
        var manifest = Path.Combine(release, "OpenPV for Ubuntu.release.json");
        // Splices releaseNotes into the manifest JSON just before the containerVersion key.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"containerVersion\"", "\"releaseNotes\": \"Faster start\", \"containerVersion\""));
        // Uploads the release through the CLI with the Spark environment, so the updates list has
        // an online item.
        var (code, output) = Cli.Run(release, spark.Env, "--UploadToSpark", release, spark.Url, SparkStandIn.Login, SparkStandIn.Password);
        Assert.True(code == 0, output);

        var updates = LogIn().Updates;
        // Waits for both the uploaded release and an installed entry to appear.
        Until(() => updates.DownloadItems.Any(x => x.ContainerVersion == "99.1.0") && updates.DownloadItems.Any(x => x.IsInstalled));
        var online = updates.DownloadItems.Single(x => x.ContainerVersion == "99.1.0");
        updates.FiltersVisible = true;
        // A filter matching nothing hides the release; "99.1" shows it again.
        updates.FilterText = "no such version";
        Until(() => !updates.DownloadItems.Contains(online));
        updates.FilterText = "99.1";
        Until(() => updates.DownloadItems.Contains(online));

        var main = updates.ParentViewModel;
        updates.SelectedRelease = online;
        updates.ShowNotes();
        // ShowNotes shows the release notes from the manifest in a dialog.
        Assert.Equal("Faster start", main.Dialog.DialogText);
        main.Dialog.AcceptMessage();
        updates.Install();
        // Install downloads the file and then asks in a Download Complete dialog; CancelMessage
        // answers no.
        Until(() => main.Dialog.DialogTitle == "Download Complete" && main.Dialog.DialogVisible);
        main.Dialog.CancelMessage();
        // Answering no leaves no stored upgrade path and ends the download state.
        Until(() => main.Settings.LastUpgradePath == null && !main.Downloads.DownloadInProgress);
    }

    [AvaloniaFact]
    public void FiltersChangeWhileTheUpdatesListIsNotLoaded()
    {
        var main = LogIn();
        // Its list is still being fetched when the filters change.
        var updates = new Tallelor.CustomerTools.ViewModel.UpdatesViewModel(main);
        var shown = updates.FiltersVisible;

        // Toggling twice while the list is still loading must end on the starting value.
        updates.ToggleFilters();
        updates.ToggleFilters();
        // Runs any UI jobs the toggles posted before the check.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(shown, updates.FiltersVisible);
    }

    [AvaloniaFact]
    public void AFailedDownloadEndsTheDownloadingState()
    {
        var main = LogIn();

        // Called from a worker, as Install and Download do.
        var download = Task.Run(() => main.Downloads.ExecuteDownload("Downloading OpenPV Update", Path.Combine(Cli.TempFolder(), "openpv.deb"), $"https://localhost:{Cli.FreePort()}/openpv.deb"));
        Until(() => download.IsCompleted);

        Assert.True(download.IsFaulted);
        Assert.False(main.Downloads.DownloadInProgress);
    }

    [AvaloniaFact]
    public void AboutShowsVersionAndLicencesAndOpensALicenceAndTheHelp()
    {
        var opened = RecordOpens();
        var view = new MainView();
        // Showing the view in a window builds its logical tree, so the AboutView can be found.
        new Avalonia.Controls.Window { Content = view }.Show();
        var main = (MainViewModel)view.DataContext;
        var about = (AboutViewModel)view.GetLogicalDescendants().OfType<AboutView>().Single().DataContext;
        // The view's About panel must be bound to the same object as main.About.
        Assert.Same(main.About, about);
        Assert.False(string.IsNullOrEmpty(about.Version));
        Assert.Contains(about.Licenses, l => l.PackageName == "protobuf-net");

        about.SelectedLicense = about.Licenses.First(l => !string.IsNullOrEmpty(l.LicenseUrl));
        about.ShowLicense();
        main.ShowHelp();

        // Two opens are expected: the licence URL and the help.
        Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
        var lines = File.ReadAllLines(opened);
        Assert.Contains(lines, l => l.EndsWith(about.SelectedLicense.LicenseUrl));
        // The help line starts with the working directory it was opened from and ends with
        // index.html; that folder must hold an index.html with a heading.
        var help = lines.Single(l => l.EndsWith(" index.html")).Split(' ')[0];
        Assert.Contains("<h1>", File.ReadAllText(Path.Combine(help, "index.html")));
    }
    static PackageViewModel OpenGeneratedPackage(MainViewModel main)
    {
        // Creates a fresh application, packages it with the CLI, and opens its PackageInfo as the
        // selected package.
        var folder = PackageTests.CreateApplication();
        Cli.Run(folder, "--Package", folder, "MyApp.PackageInfo.json");
        main.SelectedPackage = new PackageViewModel(main, Path.Combine(folder, "MyApp.PackageInfo.json"));
        return main.SelectedPackage;
    }

    [AvaloniaFact]
    public void UploadSendsTheGeneratedPackageAsTheNextVersionOfItsChannel()
    {
        var main = LogIn();
        var team = CreateProject(main);
        var upload = OpenGeneratedPackage(main).SparkViewModel;
        upload.SelectedTeam = team;

        // Uploading twice without changes must propose 1.0 and then 1.1, the next version in the
        // channel.
        foreach (var version in new[] { "1.0", "1.1" })
        {
            upload.UploadToSpark();
            Until(() => main.Popup.PopupUserControl.Children.OfType<SparkUploadView>().Any());
            Assert.Equal(version, upload.UploadInfo.ContainerVersion);
            upload.BeginUpload();
            // The project is reloaded, so its list shows the new release.
            Until(() => upload.SelectedTeam.Applications.Any(c => c.ContainerVersion == version) && !main.ProgressVisible);
        }

        // Every uploaded container on the server is named "MyApp" plus its version.
        Assert.All(SparkTeamTools.GetTeamContainers(team.Model.TeamID).Containers, c => Assert.Equal("MyApp " + c.ContainerVersion, c.ContainerName));
    }

    [AvaloniaFact]
    public void ProvisionDisplayRegistersTheConnectedDisplayInTheProject()
    {
        // The display of the seeded profile (127.0.0.2): a prepared unit with SystemService and SparkService.
        var (unit, unitOutput) = PrepTests.StartUnit(Cli.TempFolder(), "{\"services\":[{\"serviceName\":\"SparkService\",\"listenAddress\":\"tcp://127.0.0.2:5002\",\"connectionAddress\":\"tcp://127.0.0.2:5002\"}," +
            "{\"serviceName\":\"SystemService\",\"listenAddress\":\"tcp://127.0.0.2:5001\",\"connectionAddress\":\"tcp://127.0.0.2:5001\"}]}", spark.CaBundle, "127.0.0.2", 5002);
        try
        {
            // Seeds the saved connections so the Display entry used below exists.
            DisplaysTests.SeedConnections();
            var main = LogIn();
            var team = CreateProject(main);
            var package = OpenGeneratedPackage(main);
            package.SparkViewModel.SelectedTeam = team;
            main.ActiveConnection.Connection = main.Connections.ConnectionList.Single(x => x.Description == "Display");
            main.InitUI();
            // InitUI connects to the active connection; the test waits for that before
            // provisioning.
            Until(() => main.ActiveConnection.IsConnected);

            package.SparkViewModel.ProvisionDisplay();
            // Provisioning ends when progress hides and the console reports Provisioned.
            Until(() => !main.ProgressVisible && main.Console.ConsoleOutput.Contains("Provisioned"));

            // The message may appear in the console or in the unit's own output, so both are
            // searched.
            Assert.Contains("Device Provisioned to Group - Release", main.Console.ConsoleOutput + unitOutput);
            // Exactly one device must now be registered in the project on the server.
            Assert.Single(SparkTeamClient.SharedSparkClient.GetTeamDevices(team.Model.TeamID.ToString()).Devices);
        }
        finally
        {
            // Stops the unit even when an assertion fails.
            PrepTests.Stop(unit);
        }
    }

    [AvaloniaFact]
    public void UploadWithoutAProjectAsksForOneAndUploadsNothing()
    {
        var main = LogIn();
        var package = OpenGeneratedPackage(main);

        package.SparkViewModel.UploadToSpark();
        // One pass of UI jobs is enough, because the missing project is reported without any
        // server call.
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Please Select a Team", main.Console.ConsoleOutput);
        Assert.Empty(main.Popup.PopupUserControl.Children.OfType<SparkUploadView>());
    }

    [AvaloniaFact]
    public void UploadToAProjectDeletedElsewhereSaysWhyAndUploadsNothing()
    {
        var main = LogIn();
        var team = CreateProject(main);
        var package = OpenGeneratedPackage(main);
        package.SparkViewModel.SelectedTeam = team;
        SparkTeamTools.RemoveTeam(team.Model);
        // Cleared so that non-empty console output means a new message from this upload.
        main.Console.ClearConsole();

        package.SparkViewModel.UploadToSpark();
        Until(() => !main.IsWorking && main.Console.ConsoleOutput != "");

        // The upload popup never opens for a project that no longer exists.
        Assert.Empty(main.Popup.PopupUserControl.Children.OfType<SparkUploadView>());
    }
}
