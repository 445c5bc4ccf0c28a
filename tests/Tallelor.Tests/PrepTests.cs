using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;
using Tallelor.Installer;
using Tallelor.ServiceFramework;
using Tallelor.Services.Spark;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;
using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Utility;

namespace Tallelor.Tests;

/// <summary>
/// Prep and FactoryPrep of a local Ubuntu64 target and of a display over SSH (the device stand-in's
/// sshd at 127.0.0.2), --CreateSparkSubscription and the display's SparkService, with the Spark stand-in.
/// </summary>
[Collection("Spark")]
public class PrepTests(SparkStandIn spark)
{
    /// <summary>
    /// The display over SSH: stubs/device/sshd in its own device stand-in, root logging in with a
    /// key made here, and the OpenViewLinux platform support that a Prep pushes.
    /// </summary>
    internal sealed class Display : IDisposable
    {
        readonly Process process;
        public string Folder { get; } = Cli.TempFolder();
        public string Log => Path.Combine(Folder, "device.log");

        public Display(string bspVersion = null)
        {
            // The platform support sits under the test's own output folder; each Display rewrites
            // it, overwriting the CLI stub and rebuilding ESPFirmware.zip.
            var support = Path.Combine(AppContext.BaseDirectory, "PlatformSupport", "OpenViewLinux_TargetSupport");
            foreach (var dir in new[] { "CommandLine", "InstallerUI", "Dependency/dotnet.7.0", "Resources" }) Directory.CreateDirectory(Path.Combine(support, dir));
            File.Copy(Path.Combine(Cli.RepoRoot, "stubs", "device", "commandline", "Tallelor.CommandLine"), Path.Combine(support, "CommandLine", "Tallelor.CommandLine"), true);
            File.WriteAllText(Path.Combine(support, "InstallerUI", "Tallelor.Installer.UI"), "installer ui");
            File.WriteAllText(Path.Combine(support, "Dependency", "dotnet.7.0", "dotnet"), "runtime");
            // CreateFromDirectory refuses an existing target, hence the delete, which is silent
            // when the file is missing; includeBaseDirectory puts the entries under ESPFirmware/.
            File.Delete(Path.Combine(support, "Resources", "ESPFirmware.zip"));
            ZipFile.CreateFromDirectory(Path.Combine(Cli.RepoRoot, "stubs", "device", "ESPFirmware"), Path.Combine(support, "Resources", "ESPFirmware.zip"), CompressionLevel.Fastest, true);

            // A new key pair of size 2048 per Display: the private key for the CLI and SSH.NET,
            // the public one for the sshd's authorized_keys.
            var keys = new SshKeyGenerator(2048);
            File.WriteAllText(Path.Combine(Folder, "id_rsa"), keys.ToPrivateKey());
            File.WriteAllText(Path.Combine(Folder, "authorized_keys"), keys.ToRfcPublicKey());
            // target.json gives host, root user and key file for the CLI's SSH connection, plus
            // platform family OpenViewLinux with qualifier S50.
            File.WriteAllText(Path.Combine(Folder, "target.json"), "{\"hostName\":\"127.0.0.2\",\"userName\":\"root\",\"privateKeyFile\":\"" + Path.Combine(Folder, "id_rsa") +
                "\",\"platformFamily\":\"OpenViewLinux\",\"platformQualifier\":\"S50\"}");

            var info = new ProcessStartInfo(Cli.DeviceRun) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(Cli.RepoRoot, "stubs", "device", "sshd"));
            info.Environment["DEVICE_LOG"] = Log;
            info.Environment["DEVICE_AUTHORIZED_KEYS"] = Path.Combine(Folder, "authorized_keys");
            // Set only when given, so the other tests get whatever BSP version the sshd stub
            // reports on its own.
            if (bspVersion != null) info.Environment["BSP_VERSION"] = bspVersion;
            process = Process.Start(info);
            Cli.WaitForPort("127.0.0.2", 22, process, 20);
        }

        /// <summary>Runs a shell command on the display, as root with the key.</summary>
        public string Run(string command)
        {
            // Opens a new SSH connection for each command and returns only its standard output; a
            // command that writes only to stderr yields an empty string.
            using var client = new SshClient("127.0.0.2", "root", new PrivateKeyFile(Path.Combine(Folder, "id_rsa")));
            client.Connect();
            return client.RunCommand(command).Result;
        }

        public void Dispose()
        {
            // Kills the whole process tree started under Cli.DeviceRun, then waits for it to exit.
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>The Spark login file that the CLI's Spark jobs read.</summary>
    static string SparkFile(string folder, string url, string login)
    {
        // Named after the login, so fleet and factory files can share one folder; the password is
        // the fixture's shared one for either login.
        var file = Path.Combine(folder, login + ".json");
        File.WriteAllText(file, $"{{\"url\":\"{url}\",\"login\":\"{login}\",\"password\":\"{SparkStandIn.Password}\"}}");
        return file;
    }

    [Fact]
    public void LocalUbuntu64PrepWritesAFactoryFolderThatVerifies()
    {
        PackageTests.CreateApplication();
        var folder = Cli.TempFolder();
        File.WriteAllText(Path.Combine(folder, "target.json"), "{\"platformFamily\":\"Ubuntu64\",\"platformQualifier\":\"Desktop\"}");
        File.WriteAllText(Path.Combine(folder, "spark.json"), "{}");

        // Prep and Verify run in one device stand-in, so Verify sees what Prep wrote.
        var info = new ProcessStartInfo(Cli.DeviceRun) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        // The && chain runs Verify only after a successful Prep and ls only after Verify passes;
        // its listing brings Manifest.sig and DevicePublicKey.cert into the output.
        foreach (var arg in new[] { "sh", "-c", $"'{Cli.ExePath}' --Prep target.json spark.json && '{Cli.ExePath}' --Verify && ls /usr/local/Tallelor/factory/hardware" }) info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        // Both streams are read to the end before WaitForExit and joined for the assertions.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("Platform Folder /usr/local/Tallelor/factory is Valid", output);
        Assert.Contains("Manifest.sig", output);
        Assert.Contains("DevicePublicKey.cert", output);
    }

    [Fact]
    public void ReadOnlyFactoryFolderVerifies()
    {
        PackageTests.CreateApplication();
        var folder = Cli.TempFolder();
        File.WriteAllText(Path.Combine(folder, "target.json"), "{\"platformFamily\":\"Ubuntu64\",\"platformQualifier\":\"Desktop\"}");
        File.WriteAllText(Path.Combine(folder, "spark.json"), "{}");

        // Factory data usually sits on a read-only mount.
        var hardware = "/usr/local/Tallelor/factory/hardware";
        var info = new ProcessStartInfo(Cli.DeviceRun) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        // Prep writes first; the hardware folder is then bind-mounted onto itself and remounted
        // read-only, so Verify must pass without writing there.
        foreach (var arg in new[] { "sh", "-c", $"'{Cli.ExePath}' --Prep target.json spark.json && mount --bind {hardware} {hardware} && mount -o remount,ro,bind {hardware} && '{Cli.ExePath}' --Verify" }) info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("Platform Folder /usr/local/Tallelor/factory is Valid", output);
    }

    [Fact]
    public void PrepOverSshPushesInstallerUnitsAndFactoryDataThenAsksForAReboot()
    {
        using var display = new Display();

        // Prep takes target.json, which points at the display, and the fleet login file.
        var (code, output) = Cli.Run(display.Folder, spark.Env, "--Prep", "target.json", SparkFile(display.Folder, spark.Url, SparkStandIn.FleetLogin));

        Assert.True(code == 0, output);
        // With no BSP_VERSION set, the version comes from the sshd stub; no factory record exists
        // yet, hence the warning.
        Assert.Contains("Prep is compatible with 2023-05-10T084040.kirkstone.a172aa1", output);
        Assert.Contains("WARNING - Device has not been Factory Provisioned", output);
        var files = display.Run("ls /usr/local/Tallelor/factory /usr/local/Tallelor/factory/hardware /usr/local/Tallelor/dependency/dotnet.7.0 /etc/systemd/system/multi-user.target.wants");
        // One ls covers four folders; each expected name only has to appear somewhere in the
        // listing, and no Manifest.sig may be written without a factory record.
        foreach (var file in new[] { "start.sh", "Manifest.info", "DeviceKey.cert", "dotnet", "Tallelor.Installer.service" }) Assert.Contains(file, files);
        Assert.DoesNotContain("Manifest.sig", files);
        // A fixed six-second pause comes before the device log is searched for the esp32_init and
        // reboot commands.
        Thread.Sleep(6000);
        var log = File.ReadAllText(display.Log);
        Assert.Contains("esp32_init", log);
        Assert.Contains("reboot", log);
    }

    [Fact]
    public void PrepRefusesAnOlderBsp()
    {
        using var display = new Display("2022-11-02T101010.kirkstone.0000000");

        var (code, output) = Cli.Run(display.Folder, spark.Env, "--Prep", "target.json", SparkFile(display.Folder, spark.Url, SparkStandIn.FleetLogin));

        // Exit code 1 and nothing written: ls prints nothing to stdout whether the folder is empty
        // or absent.
        Assert.Equal(1, code);
        Assert.Contains("Prep is incompatible with 2022-11-02T101010.kirkstone.0000000 bsp version.", output);
        Assert.Contains("Prep failed.", output);
        Assert.Equal("", display.Run("ls /usr/local/Tallelor"));
    }

    [Fact]
    public void FactoryPrepStoresTheRecordInSparkAndPrepReadsItBack()
    {
        using var display = new Display();
        var manufacturing = Path.Combine(display.Folder, "manufacturing.json");
        File.WriteAllText(manufacturing, "{\"partNumber\":\"PN-100\",\"serialNumber\":\"SN-42\",\"macAddress\":\"02:00:00:00:00:42\"}");

        var (code, output) = Cli.Run(display.Folder, spark.Env, "--FactoryPrep", "target.json", SparkFile(display.Folder, spark.Url, SparkStandIn.FleetLogin), manufacturing);
        // FactoryPrep with the fleet login is refused with 403 by Spark; the factory login then
        // stores the record and writes the serial number.
        Assert.True(code != 0 && output.Contains("403 (Forbidden)"), output);

        (code, output) = Cli.Run(display.Folder, spark.Env, "--FactoryPrep", "target.json", SparkFile(display.Folder, spark.Url, SparkStandIn.FactoryLogin), manufacturing);
        Assert.True(code == 0, output);
        Assert.Contains("SN-42", display.Run("cat /usr/local/Tallelor/factory/hardware/HardwareConfiguration.json"));

        // A plain Prep finds the record in Spark: the unit keeps its numbers and a signed manifest.
        display.Run("rm -r /usr/local/Tallelor");
        (code, output) = Cli.Run(display.Folder, spark.Env, "--Prep", "target.json", SparkFile(display.Folder, spark.Url, SparkStandIn.FleetLogin));
        Assert.True(code == 0, output);
        // No WARNING, unlike a Prep without a record; the part number and a Manifest.sig come back
        // from Spark.
        Assert.DoesNotContain("WARNING", output);
        Assert.Contains("PN-100", display.Run("cat /usr/local/Tallelor/factory/hardware/HardwareConfiguration.json"));
        Assert.Contains("Manifest.sig", display.Run("ls /usr/local/Tallelor/factory/hardware"));
    }

    /// <summary>
    /// A unit prepared as Ubuntu64 in its own device stand-in and running --StartServices with the
    /// given configuration, once the first service listens on host:port.
    /// </summary>
    internal static (Process Unit, StringBuilder Output) StartUnit(string folder, string services, string caBundle, string host, int port)
    {
        PackageTests.CreateApplication();
        File.WriteAllText(Path.Combine(folder, "unit.json"), "{\"platformFamily\":\"Ubuntu64\",\"platformQualifier\":\"Desktop\"}");
        File.WriteAllText(Path.Combine(folder, "spark.json"), "{}");
        File.WriteAllText(Path.Combine(folder, "services.json"), services);

        // OpenSSL-based TLS on Linux reads SSL_CERT_FILE, so the unit trusts the given CA bundle
        // when it reaches the Spark fixture.
        var info = new ProcessStartInfo(Cli.DeviceRun) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        info.Environment["SSL_CERT_FILE"] = caBundle;
        // exec replaces the shell with StartServices once Prep succeeds, so the returned process
        // runs the services themselves.
        foreach (var arg in new[] { "sh", "-c", $"'{Cli.ExePath}' --Prep unit.json spark.json && exec '{Cli.ExePath}' --StartServices services.json" }) info.ArgumentList.Add(arg);
        var unit = Process.Start(info);
        var output = new StringBuilder();
        // Lines from both streams arrive on other threads, so appends lock the shared builder.
        unit.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        unit.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        unit.BeginOutputReadLine();
        unit.BeginErrorReadLine();
        // Returns only after host:port accepts connections, so callers can talk to the first
        // service at once.
        Cli.WaitForPort(host, port, unit, 60);
        return (unit, output);
    }

    /// <summary>A unit with SparkService on port 5002, subscribed with --CreateSparkSubscription.</summary>
    (Process Unit, StringBuilder UnitOutput, string Output) StartSubscribedUnit(string folder)
    {
        File.WriteAllText(Path.Combine(folder, "target.json"), "{\"hostName\":\"localhost\"}");
        // teamId carries the first eight characters of the Fleet team's id text; packageName and
        // applicationId match the channel "MyApp (7b9d5f0c)" used later.
        File.WriteAllText(Path.Combine(folder, "subscription.json"), "{\"packageName\":\"MyApp\",\"applicationId\":\"7b9d5f0c\",\"teamId\":\"" + FleetTeam().TeamID.ToString()[..8] + "\"}");
        var (unit, unitOutput) = StartUnit(folder, "{\"services\":[{\"serviceName\":\"SparkService\",\"listenAddress\":\"tcp://127.0.0.1:5002\",\"connectionAddress\":\"tcp://127.0.0.1:5002\"}]}",
            spark.CaBundle, "127.0.0.1", 5002);
        // target.json names localhost, so the CLI subscribes the unit just started; the unit's
        // output is appended to any failure message.
        var (code, output) = Cli.Run(folder, spark.Env, "--CreateSparkSubscription", "target.json", SparkFile(folder, spark.Url, SparkStandIn.FleetLogin), "subscription.json");
        Assert.True(code == 0, output + unitOutput);
        return (unit, unitOutput, output);
    }

    TeamDTO FleetTeam()
    {
        // Logs the shared client in as the fleet user, replacing whatever login it held; Single
        // fails unless exactly one team is named Fleet.
        SparkTeamClient.SharedSparkClient.LoginToSpark(spark.Url, SparkEndPointType.Teams, SecurityGroopType.Account, SparkStandIn.FleetLogin, SecureLocalStrings.ToSecureString(SparkStandIn.Password));
        return SparkTeamClient.SharedSparkClient.GetTeams().Single(x => x.TeamName == "Fleet");
    }

    [Fact]
    public void ProvisioningADisplayWithoutSparkServiceClosesItsConnection()
    {
        // Something listens on the display's Spark port, but never answers.
        var listener = new TcpListener(IPAddress.Loopback, 5002);
        listener.Start();
        try
        {
            // Accepting starts before provisioning so the client's connection is caught.
            var accepted = listener.AcceptSocketAsync();
            var sparkInfo = new SparkConnectionInfo { Url = spark.Url, Login = SparkStandIn.FleetLogin, Password = SparkStandIn.Password };
            var request = new SparkSubscriptionRequest { PackageName = "MyApp", ApplicationId = "7b9d5f0c", TeamId = FleetTeam().TeamID.ToString() };

            // Here the full team id is passed; with only a silent listener on 5002, provisioning
            // must return false.
            Assert.False(SparkCustomerTools.ProvisionDisplayInSpark(new TargetConnectionInfo { HostName = "127.0.0.1" }, sparkInfo, request, new Progress<string>()));

            using var socket = accepted.Result;
            // Ten seconds: a connection left open makes Receive throw a timeout, which the filter
            // below doesn't catch, so the test fails.
            socket.ReceiveTimeout = 10000;
            // The client's greeting, then the end of the connection once its runtime is shut down.
            var buffer = new byte[256];
            try
            {
                // Reads until the peer closes and Receive returns 0; a reset counts as closed too.
                while (socket.Receive(buffer) > 0) { }
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
            {
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    internal static void Stop(Process unit)
    {
        // Kills the unit's whole process tree and waits for it to exit.
        unit.Kill(true);
        unit.WaitForExit();
    }

    [Fact]
    public void CreateSparkSubscriptionSubscribesTheUnitAndRegistersItInTheTeam()
    {
        var (unit, _, output) = StartSubscribedUnit(Cli.TempFolder());
        // The unit is stopped before the checks, which ask Spark rather than the unit.
        Stop(unit);

        Assert.Contains("Device Provisioned to Group - Release", output);
        // The team must hold exactly one device, its key in XML RSAKeyValue form.
        var device = SparkTeamClient.SharedSparkClient.GetTeamDevices(FleetTeam().TeamID.ToString()).Devices.Single();
        Assert.Contains("<RSAKeyValue>", device.Key);
    }

    [Fact]
    public void SparkServiceListsTheChannelsReleasesAndDownloadsItsPackage()
    {
        var folder = Cli.TempFolder();
        var (unit, unitOutput, _) = StartSubscribedUnit(folder);
        // Declared outside try so finally can shut down a runtime that did start; the
        // null-conditional calls cover a failure before that.
        var runtime = default(TallelorRuntime);
        try
        {
            // The package of the subscribed channel, uploaded by the team and promoted to the release track.
            var application = PackageTests.CreateApplication();
            Cli.Run(null, "--Package", application);
            var package = PackageInformation.LoadPackageInformation(Path.Combine(application, "MyApp.PackageInfo.json"));
            var team = FleetTeam();
            // The channel name matches the subscription's package name and application id; the
            // release holds MyApp.opv at version 1.2.3.
            SparkCustomerTools.UploadToSpark(package, new ReleaseDTO { ReleaseName = "MyApp", ChannelName = "MyApp (7b9d5f0c)", ContainerVersion = "1.2.3",
                Contents = [new ReleaseFileDTO { Path = "MyApp.opv" }] }, team, new LocalProgress<string>(_ => { }));
            var container = SparkTeamClient.SharedSparkClient.GetTeamContainers(team.TeamID.ToString(), "MyApp (7b9d5f0c)").Containers.Single();
            // Set to Release, the group the unit was provisioned to, before the unit lists its
            // releases.
            container.TrackType = SparkTrackType.Release;
            SparkTeamClient.SharedSparkClient.UpdateTeamContainer(container, team);

            SparkServiceClient.AutoStartEnabled = false;
            // The client reaches the unit's SparkService on port 5002 through a local runtime.
            var client = new SparkServiceClient(new ServiceConfiguration { ServiceName = "SparkService", ConnectionAddress = "tcp://127.0.0.1:5002" });
            runtime = TallelorRuntime.CreateBuilder().AddClients(client).StartLocalRuntime();

            Assert.Equal("MyApp (7b9d5f0c)", client.GetSparkSubscription(10000).ChannelName);
            var release = client.GetAvailableReleases().Releases.Single();
            Assert.Equal("1.2.3", release.ContainerVersion);
            var path = Path.Combine(folder, "download.opv");
            // The unit downloads to a path in the test folder; the file's bytes must equal the
            // packaged output.
            var done = client.DownloadApplication(new SparkReleaseDownloadRequest { ReleaseId = release.ReleaseId, PathToFile = path, TimeoutInSeconds = 60 });
            Assert.True(done.Status == MessageReplyStatus.Success, done.ResultText + unitOutput);
            Assert.Equal(File.ReadAllBytes(package.GetOutputFullPath()), File.ReadAllBytes(path));
        }
        finally
        {
            // The runtime shuts down first, then the unit, even when an assertion fails.
            runtime?.RequestShutdown();
            runtime?.WaitForShutdown();
            Stop(unit);
        }
        // Checked after the unit stops: its captured output must show the download's progress
        // reaching 100%.
        Assert.Contains("100%", unitOutput.ToString());
    }
}
