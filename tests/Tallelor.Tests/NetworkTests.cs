/*
 * Tests the network service over local TCP and drives two CLI test commands with piped console
 * input. The fixture writes a services.json that lists a network service and a system service,
 * starts one process that hosts both, and points clients at the same addresses. Because of
 * IClassFixture, every test in NetworkTests shares that one process. So whatever a test changes
 * persists for the tests that follow, including wlan0's configuration and saved profiles. The
 * constructor's steps must stay in order: it writes the config file, starts the process, registers
 * the clients with the runtime, and only then polls the service.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Tallelor.Dispatch;
using Tallelor.ServiceFramework;
using Tallelor.Services.Network;
using Tallelor.Services.System;
using Tallelor.Utility.WiFi;

namespace Tallelor.Tests;

/// <summary>
/// A NetworkService and a SystemService started with --StartServices inside the device stand-in
/// (Ubuntu64 implementation); the clients here never touch SystemInfo.HardwareInfo (auto start off,
/// so no Dispatcher.Default and its warm-up).
/// </summary>
public sealed class NetworkServiceFixture : IDisposable
{
    readonly Process service;
    public NetworkServiceClient Client { get; }
    public SystemServiceClient SystemClient { get; }

    public NetworkServiceFixture()
    {
        NetworkServiceClient.AutoStartEnabled = false;
        SystemServiceClient.AutoStartEnabled = false;
        // Both configurations are kept and handed to the clients as well. The clients therefore
        // use the same ports that the JSON gives the service.
        var network = Config("NetworkService");
        var system = Config("SystemService");
        var file = Path.Combine(Cli.TempFolder(), "services.json");
        // Json also sets ConnectionAddress on these same objects, so the clients built below see
        // that value too.
        File.WriteAllText(file, $"{{\"services\":[{Json(network)},{Json(system)}]}}");
        service = Cli.Start(null, null, "--StartServices", file);
        // The handlers discard every line. Reading both redirected streams asynchronously keeps
        // their buffers drained, so the service process cannot stall on a full pipe.
        service.OutputDataReceived += (o, e) => { };
        service.ErrorDataReceived += (o, e) => { };
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();

        Client = new NetworkServiceClient(network);
        SystemClient = new SystemServiceClient(system);
        // The clients are registered with a local runtime before their first call.
        TallelorRuntime.CreateBuilder().AddClients(Client, SystemClient).StartLocalRuntime();
        // The loop polls at most 60 times, and each call waits up to 1000 ms. It stops at the
        // first non-null answer, so startup waits roughly a minute at most. If the service never
        // answers, the constructor still returns, and the tests then fail on their own calls.
        for (int i = 0; i < 60 && Client.GetNetworkAdapters(1000) == null; i++) { }
    }

    /// <summary>
    /// Both addresses are loopback TCP endpoints on ports taken from Cli.FreePort.
    /// </summary>
    static Tallelor.System.ServiceConfiguration Config(string name) => new Tallelor.System.ServiceConfiguration
    {
        ServiceName = name,
        ListenAddress = $"tcp://127.0.0.1:{Cli.FreePort()}",
        NotificationConnectionAddress = $"tcp://127.0.0.1:{Cli.FreePort()}"
    };

    static string Json(Tallelor.System.ServiceConfiguration c)
    {
        // The client connects to exactly where the service listens.
        c.ConnectionAddress = c.ListenAddress;
        return $"{{\"serviceName\":\"{c.ServiceName}\",\"listenAddress\":\"{c.ListenAddress}\",\"connectionAddress\":\"{c.ConnectionAddress}\",\"notificationConnectionAddress\":\"{c.NotificationConnectionAddress}\"}}";
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. WaitForExit then holds disposal until the
        // process is gone.
        service.Kill(true);
        service.WaitForExit();
    }
}

public class NetworkTests : IClassFixture<NetworkServiceFixture>
{
    readonly NetworkServiceFixture services;
    /// <summary>
    /// wlan0 is the adapter the service reports, and this one request is reused by several tests.
    /// </summary>
    static readonly AdapterRequest Wlan0 = new AdapterRequest { AdapterId = "wlan0" };

    public NetworkTests(NetworkServiceFixture services) => this.services = services;

    /// <summary>Runs a CLI command in the device stand-in with the given console input.</summary>
    static (int ExitCode, string Output) RunWithInput(string input, params string[] args)
    {
        using var process = Cli.Start(null, null, args);
        // Standard error is read in the background while standard output is read to its end. With
        // both pipes emptied at once, the child cannot block on either.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        // Closing standard input marks the end of the console input. Any prompt that reads beyond
        // the given lines then sees end-of-file.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        // The command gets at most two minutes. After that its process tree is killed, and
        // ExitCode and the collected output are still returned.
        if (!process.WaitForExit(120000)) process.Kill(true);
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void WiFiServiceTestRunsToItsEnd()
    {
        // A single newline is the whole console input.
        var (code, output) = RunWithInput("\n", "--Test", "WiFiService");

        Assert.Equal(0, code);
        Assert.Contains("Found 1 Adapters", output);
        Assert.Contains("Setting Configuration for wlan0", output);
        Assert.Contains("Discovered Networks", output);
        Assert.Contains("Network Profiles", output);
    }

    [Fact]
    public void WiFiTestConnectsThroughTheEspLibrary()
    {
        // Three lines of console input are fed to the command's prompts in order, the last one
        // empty.
        var (code, output) = RunWithInput("1\ntallelor123\n\n", "--Test", "WiFi");

        Assert.Equal(0, code);
        Assert.Contains("Found 5 AP's", output);
        Assert.Contains("AP's bssid i.e. MAC address 24:0a:c4:11:22:33", output);
        Assert.Contains("Status: success", output);
        Assert.Contains("End of Program", output);
    }

    [Fact]
    public void ClientCallsAreAnsweredByTheService()
    {
        var client = services.Client;

        // Assert.Single also proves that exactly one adapter is listed.
        var adapter = Assert.Single(client.GetNetworkAdapters(10000).Adapters);
        Assert.Equal("wlan0", adapter.AdapterId);
        Assert.Equal(NetworkAdapterType.WifiClient, adapter.AdapterType);
        var config = client.GetNetworkConfiguration(Wlan0, 10000);
        Assert.Equal(AdapterMode.Client, config.AdapterMode);
        // A static address is written and then read back, which shows that the service keeps the
        // configuration. Later tests in this class see wlan0 with this setting.
        config.ClientConfiguration = new IPConfiguration { ConnectionType = IPAddressConfiguration.StaticIP, IPAddress = "10.1.2.3" };
        client.SetNetworkConfiguration(config, 10000);
        Assert.Equal("10.1.2.3", client.GetNetworkConfiguration(Wlan0, 10000).ClientConfiguration.IPAddress);
        Assert.Equal("wlan0", client.DiscoverNetworks(Wlan0).AdapterId);
        Assert.NotNull(client.GetIPInfo(Wlan0, 10000));
    }

    [Fact]
    public void ConnectIsAnsweredOnceWithTheFinalState()
    {
        // WaitForIPAddressSeconds = 1 keeps each connection attempt short, well within the 20 s
        // response timeout.
        var request = new WirelessConnectionRequest { AdapterId = "wlan0", Ssid = "Lab", PassKey = "x", WaitForIPAddressSeconds = 1 };

        // The same request is sent twice. Each reply must carry a final state, connected or
        // failed, rather than a state from partway through the attempt.
        var first = services.Client.SendNotificationWithResponse<WirelessConnectionResponse>(NetworkMessageTypes.Ids.ConnectToNetwork, request, 20000);
        var second = services.Client.SendNotificationWithResponse<WirelessConnectionResponse>(NetworkMessageTypes.Ids.ConnectToNetwork, request, 20000);

        foreach (var answer in new[] { first, second })
        {
            Assert.Equal("Lab", answer.Ssid);
            Assert.Contains(answer.State, new[] { WirelessConnectionState.ClientConnected, WirelessConnectionState.ClientConnectionFailed });
        }
    }

    [Fact]
    public void SavedProfilesAreEncryptedWithTheDeviceId()
    {
        // Profiles go to wlan1, which keeps them apart from the wlan0 profiles saved by the
        // manager tests.
        var profiles = new NetworkProfilesList { AdapterId = "wlan1" };
        profiles.NetworkProfiles.Add(new WirelessConnectionRequest { AdapterId = "wlan1", Ssid = "Lab", PassKey = "tallelor123" });
        services.Client.SetNetworkProfiles(profiles, 10000);

        var saved = Assert.Single(services.Client.GetNetworkProfiles(new ProfileRequest { AdapterId = "wlan1" }, 10000).NetworkProfiles);
        Assert.True(saved.Encrypted);
        Assert.NotEqual("tallelor123", saved.PassKey);

        // Saving an encrypted profile again leaves it as it is.
        services.Client.SetNetworkProfiles(new NetworkProfilesList { AdapterId = "wlan1", NetworkProfiles = { saved } }, 10000);
        // Re-saving an already encrypted profile must not encrypt it again. The stored pass key
        // therefore stays byte for byte the same.
        Assert.Equal(saved.PassKey, services.Client.GetNetworkProfiles(new ProfileRequest { AdapterId = "wlan1" }, 10000).NetworkProfiles[0].PassKey);

        // IV first, then AES with the device id as key.
        var deviceId = Guid.Parse(services.SystemClient.GetHardwareInformation(10000).DeviceId);
        // The decoded bytes hold the 16-byte IV followed by the ciphertext. The 16-byte Guid array
        // gives an AES-128 key.
        var bytes = Convert.FromBase64String(saved.PassKey);
        using var aes = Aes.Create();
        aes.Key = deviceId.ToByteArray();
        aes.Padding = PaddingMode.ANSIX923;
        // DecryptCbc takes its own padding argument, which matches the Padding property set just
        // above.
        var plain = aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16), PaddingMode.ANSIX923);
        Assert.Equal("tallelor123", global::System.Text.Encoding.UTF8.GetString(plain));
    }

    [Fact]
    public void WiFiNetworkManagerListsNetworksAndSavesAProfile()
    {
        // This is a private dispatcher, not Dispatcher.Default. Init passes it to the manager, so
        // the test controls where the manager's notifications run.
        var dispatcher = new Dispatcher(false);
        var manager = new WiFiNetworkManager();
        var listed = new ManualResetEventSlim();
        int changes = 0;
        var finished = new ManualResetEventSlim();
        manager.NetworkListChanged += (o, e) => { if (manager.AdapterEnabled && ++changes == 2) listed.Set(); }; // cleared, then the scan's list
        manager.ConnectionStateChanged += (o, state) => { if (state == WirelessConnectionState.ClientConnectionFailed || state == WirelessConnectionState.ClientConnected) finished.Set(); };

        manager.Init(services.Client, dispatcher);
        // Each queued handler is invoked directly, with a null sender and empty event args.
        dispatcher.StartAndRun(handler => handler(null, EventArgs.Empty), false, false);

        Assert.True(listed.Wait(30000), "the adapter-ready notification reached the given dispatcher and a scan listed");
        Assert.Empty(manager.AvailableNetworks); // Ubuntu64 discovers nothing
        // Either final state sets finished, so a failed connection also ends the wait.
        manager.ConnectNetwork("pass-1", 1, 1, 1);
        Assert.True(finished.Wait(30000));
        dispatcher.Stop();

        // Single throws unless exactly one wlan0 profile matches the selected network's SSID, so
        // the connection attempt saved one profile.
        var profile = services.Client.GetNetworkProfiles(new ProfileRequest { AdapterId = "wlan0" }, 10000).NetworkProfiles
            .Single(x => x.Ssid == manager.SelectedNetwork.Ssid);
        Assert.True(profile.Encrypted);
    }

    [Fact]
    public void WiFiNetworkManagerConnectsWithoutAPassword()
    {
        var dispatcher = new Dispatcher(false);
        var manager = new WiFiNetworkManager();
        var listed = new ManualResetEventSlim();
        int changes = 0;
        var finished = new ManualResetEventSlim();
        manager.NetworkListChanged += (o, e) => { if (manager.AdapterEnabled && ++changes == 2) listed.Set(); };
        manager.ConnectionStateChanged += (o, state) => { if (state == WirelessConnectionState.ClientConnectionFailed || state == WirelessConnectionState.ClientConnected) finished.Set(); };

        manager.Init(services.Client, dispatcher);
        dispatcher.StartAndRun(handler => handler(null, EventArgs.Empty), false, false);

        Assert.True(listed.Wait(30000), "the adapter-ready notification reached the given dispatcher and a scan listed");
        // ConnectNetwork runs on a worker task with a 30 s limit, so a hang with a null password
        // fails the test instead of blocking it.
        Assert.True(Task.Run(() => manager.ConnectNetwork(null, 1, 1, 1)).Wait(30000), "ConnectNetwork did not return");
        Assert.True(finished.Wait(30000));
        dispatcher.Stop();
    }
}
