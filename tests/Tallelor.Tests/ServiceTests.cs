/*
 * Integration tests that run the program's --StartServices and --StartInstallService modes under
 * Cli.DeviceRun, wrapped in a bash script, and drive them from this process through
 * SystemServiceClient and InstallServiceClient over local TCP addresses. Each test writes a
 * services.json or a package into a temp folder and starts a local runtime holding one client. It
 * then sends requests and, in a finally block, asks the services to shut down before Finish waits
 * for the child process. Shell commands run after the program print the device's folders (file
 * lists, md5 sums, logo contents), and the assertions search that output. ServiceRuleTests checks
 * smaller rules in-process: CLI connection failure, custom JSON deserialization, draining process
 * output, ignition notifications, runtime shutdown and notification binding.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using Tallelor.Installer;
using Tallelor.ServiceFramework;
using Tallelor.Services.Install;
using Tallelor.Services.Iot;
using Tallelor.Services.System;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor.Tests;

/// <summary>
/// --StartServices, --LoadApplication and --StartInstallService run in the device stand-in; the
/// test process talks to them through the clients.
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// With auto-start on, a client's constructor creates the default Dispatcher, whose warm-up
    /// reads SystemInfo.HardwareInfo and so creates folders under /usr/local/Tallelor.
    /// </summary>
    static ServiceTests()
    {
        // Each closed generic type has its own static fields, so the flag is cleared on both
        // message-id instantiations. Doing it in the static constructor means it holds before any
        // test here builds a client.
        TallelorClientBase<SystemMessageTypes.Ids>.AutoStartEnabled = false;
        TallelorClientBase<InstallMessageTypes.Ids>.AutoStartEnabled = false;
    }

    /// <summary>
    /// Runs the program in the device stand-in with a shell before and after it, so the test can
    /// set up and read the stand-in's folders, which vanish with the process.
    /// </summary>
    static Process StartOnDevice(string before, string after, params string[] args)
    {
        // Both streams are redirected so Finish can collect what the program and the before/after
        // shell commands print.
        var info = new ProcessStartInfo(Cli.DeviceRun) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        // The script is "before, newline, "$0" "$@", newline, after". With bash -c, the first
        // argument after the script becomes $0 and the rest become $@, so the middle line runs
        // Cli.ExePath with args, each kept as one word. For example, before "" and after "md5sum
        // …" runs the program and then prints the sums. ArgumentList passes every item unsplit.
        foreach (var arg in new[] { "bash", "-c", before + "\n\"$0\" \"$@\"\n" + after, Cli.ExePath }.Concat(args)) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    /// <summary>
    /// Returns stdout followed by stderr as one string for Contains checks. It waits at most 60 s,
    /// then kills the whole process tree.
    /// </summary>
    static string Finish(Process process)
    {
        // Both reads start before WaitForExit, because a child blocked writing to a full pipe
        // would never exit.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(60000)) process.Kill(true);
        return output.Result + error.Result;
    }

    [Fact]
    public void StartServicesAnswersLoadsApplicationsAndShutsDown()
    {
        // Each test uses its own temp folder; notification ports are picked free so parallel runs
        // don't collide.
        var folder = Cli.TempFolder();
        var notifications = $"tcp://127.0.0.1:{Cli.FreePort()}";
        var config = Path.Combine(folder, "services.json");
        // Two services: SystemService on fixed port 5001 with the free notification address, and
        // InstallService on another free port. The client below uses the same SystemService
        // addresses.
        File.WriteAllText(config, "{\"services\":[{\"serviceName\":\"SystemService\",\"listenAddress\":\"tcp://127.0.0.1:5001\",\"connectionAddress\":\"tcp://127.0.0.1:5001\"," +
            $"\"notificationConnectionAddress\":\"{notifications}\"}},{{\"serviceName\":\"InstallService\",\"listenAddress\":\"tcp://127.0.0.1:{Cli.FreePort()}\"}}]}}");
        // --LoadApplication reads the device's host name from this file.
        File.WriteAllText(Path.Combine(folder, "target.json"), "{\"hostName\":\"localhost\"}");
        // 300000 random bytes make the md5 printed after the run match only if the whole upload
        // arrived unchanged.
        var application = RandomNumberGenerator.GetBytes(300000);
        File.WriteAllBytes(Path.Combine(folder, "app.opv"), application);

        // The client subscribes before the service starts, so it sees the first ignition state.
        var client = new SystemServiceClient(new ServiceConfiguration { ServiceName = "SystemService", ConnectionAddress = "tcp://127.0.0.1:5001", NotificationConnectionAddress = notifications });
        // Set from the notification handler and waited on by the test thread.
        using var ignitionOn = new ManualResetEventSlim();
        client.NotificationReceived += (o, e) => { if (e.TransportId == SystemMessageTypes.Ids.IgnitionOnNotification) ignitionOn.Set(); };
        // The runtime is shut down in finally as well, alongside the device services.
        var runtime = TallelorRuntime.CreateBuilder().AddClients(client).StartLocalRuntime();
        // After the program exits, the md5 of every file in the watcher folder goes into the
        // output. The last assertion expects the uploaded bytes there as autoload.opv.
        using var services = StartOnDevice("", "md5sum /usr/local/Tallelor/watcher/*", "--StartServices", config);
        string serviceOutput;
        try
        {
            // The 30 s timeout on this first call covers the device process starting up; the calls
            // after it pass none.
            Assert.NotNull(client.GetHardwareInformation(30000));
            Assert.Equal("ping From Server", client.EchoValue("ping"));
            // Assert.Equal on sequences compares element by element, so services must be reported
            // in config order.
            Assert.Equal(new[] { "SystemService", "InstallService" }, client.GetRunningServices().ServiceStats.Select(x => x.ServiceName));
            Assert.True(ignitionOn.Wait(10000), "no IgnitionOnNotification");

            // Runs the CLI as a separate process from the temp folder, so target.json and app.opv
            // resolve there. Its output becomes the failure message if the exit code is not 0.
            var (code, output) = Cli.Run(folder, "--LoadApplication", "target.json", "app.opv");
            Assert.True(code == 0, output);
        }
        finally
        {
            // Runs even when an assertion fails, so the device process exits by itself instead of
            // Finish waiting 60 s and killing it.
            client.RequestServiceShutdown(ShutdownTypes.ShutdownServices, 0, 10000);
            runtime.RequestShutdown();
            serviceOutput = Finish(services);
        }

        Assert.Contains("Service Shutdown Completed", serviceOutput);
        // md5sum prints lowercase hex, two spaces, then the path, so the expected line is built
        // the same way.
        Assert.Contains(Convert.ToHexStringLower(MD5.HashData(application)) + "  /usr/local/Tallelor/watcher/autoload.opv", serviceOutput);
    }

    /// <summary>
    /// An Ubuntu64 package with a pass key, made by --Package.
    /// </summary>
    static string CreatePackage(PackageType packageType = PackageType.opvEncrypted)
    {
        // Adds pass-key security to the generated package info.
        var folder = PackageTests.CreateApplication(",\"securityMode\":\"PassKeyOnInstall\",\"securityPassKey\":\"open sesame\"");
        var info = Path.Combine(folder, "MyApp.PackageInfo.json");
        // Swaps the default opvEncrypted type for packageType; with the default the replace
        // changes nothing.
        File.WriteAllText(info, File.ReadAllText(info).Replace("opvEncrypted", packageType.ToString()));
        // The exit code is ignored; the package file existing is the check, with the CLI output as
        // the failure message.
        var (_, output) = Cli.Run(null, "--Package", folder);
        // The extension follows the package type, so clear and encrypted packages get different
        // file names.
        var package = Path.Combine(folder, "pkg", "MyApp" + packageType.GetFileExtension());
        Assert.True(File.Exists(package), output);
        return package;
    }

    /// <summary>
    /// Keeps every progress report so a test can check that 100 % was reached. Logs and the
    /// completion callback are dropped, because completion also comes back as the request's reply.
    /// </summary>
    class InstallerUI : IInstallerUI
    {
        public readonly List<InstallProgressInfo> Progress = new();
        public void InstallProgress(InstallProgressInfo info) => Progress.Add(info);
        public void Log(InstallLogInfo info) { }
        public void InstallComplete(InstallCompleteInfo info) { }
    }

    /// <summary>
    /// Sends the InstallPackage request the installer UI's InstallServiceClient sends, to a
    /// --StartInstallService process, and returns the completion with the stand-in's folders.
    /// </summary>
    static (InstallCompleteInfo Result, InstallerUI UI, string Device) Install(string package, string passKey, string before = "", string after = "")
    {
        // Before: seeds current/old.txt so a test can see whether an install moves it to backup or
        // leaves it. After: lists every file under /usr/local/Tallelor, md5 sums of current/, and
        // the systemd folder, each sorted so the order is stable.
        using var service = StartOnDevice("mkdir -p /usr/local/Tallelor/current && echo old > /usr/local/Tallelor/current/old.txt\n" + before,
            "cd /usr/local/Tallelor && find . -type f | sort; md5sum current/*; find /etc/systemd/system | sort\n" + after, "--StartInstallService");
        ConfigurationLoader.SelectRuntimeConfig(TransportType.TCP);
        var ui = new InstallerUI();
        var client = new InstallServiceClient { InstallerUI = ui };
        var runtime = TallelorRuntime.CreateBuilder().AddClients(client).StartLocalRuntime();
        // Blocks up to 60 s for the InstallCompleteInfo reply; callers guard the result with ?. in
        // their asserts.
        var result = client.SendNotificationWithResponse<InstallCompleteInfo>(InstallMessageTypes.Ids.InstallPackage,
            new InstallPackageRequest { InstallPackagePath = package, InstallPassKey = passKey }, 60000);
        runtime.RequestShutdown();
        // Finish waits for the install service process to exit and returns the after script's
        // listing.
        return (result, ui, Finish(service));
    }

    [Fact]
    public void InstallServiceInstallsAPackagedApplication()
    {
        var (result, ui, device) = Install(CreatePackage(), "open sesame");

        // On failure, the message shows the result, the service message and the full device
        // listing.
        Assert.True(result?.Result == InstallResult.Success, result?.Result + " " + result?.Message + "\n" + device);
        Assert.Contains(ui.Progress, x => x.PercentComplete == 100);
        // Listing lines end in \n, so each check matches a whole path and not a longer one that
        // starts with it.
        Assert.Contains("./current/MyApp\n", device);
        // The old.txt seeded by Install must have moved to backup.
        Assert.Contains("./backup/old.txt\n", device);
        Assert.Contains("./start.sh\n", device);
        Assert.Contains("/etc/systemd/system/Tallelor.Application.service\n", device);
        Assert.Contains("/etc/systemd/system/tallelor-early.target\n", device);
        Assert.Contains("/etc/systemd/system/multi-user.target.wants/Tallelor.Application.service\n", device);
    }

    [Fact]
    public void InstallServiceInstallsAClearPackageAsItsEncryptedTwin()
    {
        // The same application is packaged clear and then encrypted, and each is installed in its
        // own device process.
        var (result, _, device) = Install(CreatePackage(PackageType.opvClear), "open sesame");
        var (_, _, twin) = Install(CreatePackage(), "open sesame");

        Assert.True(result?.Result == InstallResult.Success, result?.Result + " " + result?.Message + "\n" + device);
        // Keeps files under /usr/local/Tallelor except ./log/, plus systemd paths and md5 lines
        // for current/. && binds tighter than ||, so the ./log/ exclusion applies only to ./
        // lines. The md5 lines make the comparison cover file contents as well as names.
        static string[] Files(string output) => output.Split('\n').Where(x => x.StartsWith("./") && !x.StartsWith("./log/") || x.StartsWith("/etc/") || x.Contains("  current/")).ToArray();
        // Guards against both listings being equally empty.
        Assert.Contains("  current/MyApp", device);
        Assert.Equal(Files(twin), Files(device));
    }

    [Fact]
    public void InstallServiceRefusesAWrongPassKey()
    {
        var (result, _, device) = Install(CreatePackage(), "wrong");

        Assert.True(result?.Result == InstallResult.PassKeyIncorrect, result?.Message + "\n" + device);
        // The refused install leaves the seeded current/old.txt in place.
        Assert.Contains("./current/old.txt\n", device);
    }

    [Fact]
    public void ACancelledUploadLeavesNoFileInTheWatchFolder()
    {
        var address = $"tcp://127.0.0.1:{Cli.FreePort()}";
        var notifications = $"tcp://127.0.0.1:{Cli.FreePort()}";
        var config = Path.Combine(Cli.TempFolder(), "services.json");
        // A single SystemService with only free ports, written as one JSON line.
        File.WriteAllText(config, $"{{\"services\":[{{\"serviceName\":\"SystemService\",\"listenAddress\":\"{address}\",\"connectionAddress\":\"{address}\",\"notificationConnectionAddress\":\"{notifications}\"}}]}}");

        var client = new SystemServiceClient(new ServiceConfiguration { ServiceName = "SystemService", ConnectionAddress = address, NotificationConnectionAddress = notifications });
        var runtime = TallelorRuntime.CreateBuilder().AddClients(client).StartLocalRuntime();
        // echo WATCHER marks where the ls of the watcher folder starts in the output.
        using var services = StartOnDevice("", "echo WATCHER; ls /usr/local/Tallelor/watcher", "--StartServices", config);
        string serviceOutput;
        try
        {
            Assert.NotNull(client.GetHardwareInformation(30000));
            // Announces a 10-byte upload named part.opv; the reply's UploadId ties the data and
            // cancel messages to it.
            var load = client.SendNotificationWithResponse<LoadApplicationReply>(SystemMessageTypes.Ids.LoadApplication, new LoadApplication { FileName = "part.opv", FileSize = 10, TimeoutInMs = 30000 }, 10000);
            Assert.Equal(MessageReplyStatus.Success, load.ReplyStatus);
            // Only 4 of the announced 10 bytes are sent.
            var data = new LoadApplicationData { UploadId = load.UploadId, MessageData = [1, 2, 3, 4] };
            // Continue means the service is waiting for more data, so the upload is still partial
            // when it is cancelled.
            Assert.Equal(MessageReplyStatus.Continue, client.SendNotificationWithResponse<LoadApplicationDataReply>(SystemMessageTypes.Ids.LoadApplicationData, data, 10000).ReplyStatus);
            // The reply's content is not used, so it is read as object.
            client.SendNotificationWithResponse<object>(SystemMessageTypes.Ids.LoadApplicationCancelled, new LoadApplicationCancelled { UploadId = load.UploadId }, 10000);
        }
        finally
        {
            client.RequestServiceShutdown(ShutdownTypes.ShutdownServices, 0, 10000);
            runtime.RequestShutdown();
            serviceOutput = Finish(services);
        }

        Assert.Contains("Service Shutdown Completed", serviceOutput);
        // Only the text after the WATCHER marker counts, so mentions of part.opv in the service's
        // own log are ignored.
        Assert.DoesNotContain("part.opv", serviceOutput.Substring(serviceOutput.IndexOf("WATCHER")));
    }

    [Fact]
    public void InstallServiceAnswersARequestForAMissingPackage()
    {
        // The path lies in a fresh temp folder and is never written. No pass key is given, and the
        // service must still answer with ExceptionThrownDuringInstall.
        var (result, _, device) = Install(Path.Combine(Cli.TempFolder(), "missing.opv"), null);

        Assert.True(result?.Result == InstallResult.ExceptionThrownDuringInstall, result?.Message + "\n" + device);
    }

    [Fact]
    public void InstallServiceReplacesALongerBootLogo()
    {
        var folder = PackageTests.CreateApplication(",\"startupLogoPath\":\"logo.png\"");
        File.WriteAllText(Path.Combine(folder, "logo.png"), "new logo");
        // With no type set, the package is written as pkg/MyApp.opv.
        Cli.Run(null, "--Package", folder);

        // The old logo text is longer than "new logo", so any bytes left from it would show. The
        // after script wraps the file's contents in logo[...] to make trailing bytes visible.
        var (result, _, device) = Install(Path.Combine(folder, "pkg", "MyApp.opv"), null,
            "echo 'an older and longer logo' > /usr/share/psplash/splash.png", "echo \"logo[$(cat /usr/share/psplash/splash.png)]\"");

        Assert.True(result?.Result == InstallResult.Success, result?.Result + " " + result?.Message + "\n" + device);
        Assert.Contains("logo[new logo]", device);
    }

    [Fact]
    public void TestSystemServiceRunsToItsEnd()
    {
        // Runs the CLI's built-in SystemService test and checks that its milestones appear in the
        // output.
        var (code, output) = Cli.Run(null, "--Test", "SystemService");

        Assert.True(code == 0, output);
        Assert.Contains("Set brightness to 100%, response 100%", output);
        Assert.Contains("Completed Buzzer Test", output);
        Assert.Contains("Status = Undetermined", output);
        Assert.Contains("Completed UpdateTouchscreen in SystemService", output);
    }
}

/// <summary>
/// Single rules checked in-process or with one CLI run, needing no device process.
/// </summary>
public class ServiceRuleTests
{
    [Fact]
    public void LoadApplicationWithNothingListeningIsNotConnected()
    {
        var folder = Cli.TempFolder();
        File.WriteAllText(Path.Combine(folder, "target.json"), "{\"hostName\":\"localhost\"}");
        File.WriteAllText(Path.Combine(folder, "app.opv"), "application");

        // No service is started, so the CLI must fail with exit code 1 and say Not connected.
        var (code, output) = Cli.Run(folder, "--LoadApplication", "target.json", "app.opv");

        Assert.Equal(1, code);
        Assert.Contains("Not connected.", output);
    }

    /// <summary>
    /// Records each scalar property as name=value. CreatePropertyObject returns this, so nested
    /// objects write into the same recorder. It returns null for "ignored", and the test expects
    /// that whole subtree to be skipped.
    /// </summary>
    public class Recorder : ICanDeserializeBase
    {
        public List<string> Values = [];

        internal override ICanDeserializeBase CreatePropertyObject(string propertyName) => propertyName == "ignored" ? null : this;

        internal override void SetProperty(string propertyName, string value) => Values.Add(propertyName + "=" + value);
    }

    [Fact]
    public void CustomDeserializationKeepsPropertyNamesAroundNestedObjects()
    {
        var recorder = JsonUtility.Deserialize<Recorder>("{\"list\":[{\"inner\":{\"b\":1}},7],\"ignored\":{\"deeper\":{\"c\":2}},\"d\":3}");

        // Traced: list[0].inner.b gives b=1, and the array scalar 7 is recorded under its array's
        // name, list. The ignored subtree adds nothing, and d gives d=3. So after each nested
        // object, the name of the enclosing property is restored.
        Assert.Equal(["b=1", "list=7", "d=3"], recorder.Values);
    }

    [Fact]
    public void RunProcessReadsMuchErrorOutputWithoutStalling()
    {
        string result = null, error = null;
        // Writes 200000 bytes to stderr before anything reaches stdout. Task.Run turns a stall
        // into a failed assert instead of a hung test run.
        var run = Task.Run(() => ProcessUtility.RunProcess("/bin/sh", "-c \"head -c 200000 /dev/zero >&2; echo done\"", null, out result, out error));

        Assert.True(run.Wait(30000), "RunProcess did not return");
        // Checks stdout and the full stderr length together as one tuple.
        Assert.Equal(("done\n", 200000), (result, error.Length));
    }

    /// <summary>
    /// Each change to On or Off has its own notification; no change (Off to Off) and a change to
    /// Error give none.
    /// </summary>
    [Theory]
    [InlineData(IgnitionStates.Unknown, IgnitionStates.On, SystemMessageTypes.Ids.IgnitionOnNotification)]
    [InlineData(IgnitionStates.On, IgnitionStates.Off, SystemMessageTypes.Ids.IgnitionOffNotification)]
    [InlineData(IgnitionStates.Off, IgnitionStates.On, SystemMessageTypes.Ids.IgnitionOnNotification)]
    [InlineData(IgnitionStates.Off, IgnitionStates.Off, null)]
    [InlineData(IgnitionStates.On, IgnitionStates.Error, null)]
    public void IgnitionChangesGiveTheirOwnNotification(IgnitionStates previous, IgnitionStates current, SystemMessageTypes.Ids? expected)
    {
        Assert.Equal(expected, SystemService.IgnitionNotification(previous, current));
    }

    [Fact]
    public void ShutdownAllReturnsWhileAHostWaitsForShutdown()
    {
        var runtime = TallelorRuntime.CreateBuilder().StartLocalRuntime();
        // A background thread, so it cannot keep the test process alive if WaitForShutdown never
        // returns.
        var host = new Thread(runtime.WaitForShutdown) { IsBackground = true };
        host.Start();
        // Polls up to 100 × 10 ms for the host thread to block inside WaitForShutdown, so
        // ShutdownAll runs while it waits. If it never blocks, the test still goes on.
        for (int i = 0; i < 100 && host.ThreadState != global::System.Threading.ThreadState.WaitSleepJoin; i++) Thread.Sleep(10);

        // Both waits are bounded at 10 s, so a deadlock fails the test instead of hanging it.
        Assert.True(Task.Run(TallelorRuntime.ShutdownAll).Wait(10000), "ShutdownAll did not return");
        Assert.True(host.Join(10000), "WaitForShutdown did not return");
    }

    [Fact]
    public void NotificationsAreBoundToTheNotificationListenAddress()
    {
        // A separate port from the service's own ListenAddress and from
        // NotificationConnectionAddress.
        var listen = Cli.FreePort();
        var service = new IotService(new ServiceConfiguration { ServiceName = "IoTService", ListenAddress = $"tcp://127.0.0.1:{Cli.FreePort()}",
            NotificationListenAddress = $"tcp://127.0.0.1:{listen}", NotificationConnectionAddress = $"tcp://127.0.0.1:{Cli.FreePort()}" });
        var runtime = TallelorRuntime.CreateBuilder().AddServices(service).StartLocalRuntime();
        try
        {
            // The TcpClient constructor connects and throws if nothing is listening, which fails
            // the test.
            using var tcp = new TcpClient("127.0.0.1", listen);
        }
        finally
        {
            runtime.RequestShutdown();
        }
    }
}
