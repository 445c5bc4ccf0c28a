/*
 * Runs the IoT service client against a real MQTT broker over TLS. IotBroker is a class fixture:
 * it makes the certificates and password file with openssl and mosquitto_passwd, starts mosquitto
 * on two listeners and starts the IoTService runtime, and removes everything on Dispose. Each test
 * asks StartClient for new clients that connect to that runtime, then builds broker connections
 * with Info, varying only the password, port or host name. The tests check message delivery and
 * unsubscribe, then the three ways a connection fails: wrong password, no broker and a certificate
 * for another host.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Tallelor.ServiceFramework;
using Tallelor.Services.Iot;
using Tallelor.System;

namespace Tallelor.Tests;

/// <summary>
/// Starts a real mosquitto with a TLS listener (CA, server and client certificates made with
/// openssl) on 127.0.0.1, and a --StartServices runtime with the IoTService under the device
/// stand-in. The clients run in the test process with auto-start off: with it on, a client's
/// constructor creates Dispatcher.Default, whose warm-up task reads SystemInfo.HardwareInfo and
/// creates /usr/local/Tallelor folders on this machine.
/// </summary>
public sealed class IotBroker : IDisposable
{
    public string Folder { get; } = Cli.TempFolder();
    /// <summary>
    /// Ports are picked free at construction; OtherHostPort is the listener whose certificate will
    /// not match.
    /// </summary>
    public int BrokerPort { get; } = Cli.FreePort();
    /// <summary>A listener whose certificate names another host.</summary>
    public int OtherHostPort { get; } = Cli.FreePort();
    readonly Process broker;
    readonly Process services;
    readonly int servicePort = Cli.FreePort();
    readonly int notificationPort = Cli.FreePort();

    public IotBroker()
    {
        Shell("openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 2 -subj /CN=TestCA"
            + " && openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj /CN=127.0.0.1"
            + " && echo subjectAltName=IP:127.0.0.1 > san.ext"
            + " && openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out server.pem -days 2 -extfile san.ext"
            + " && echo subjectAltName=DNS:other.example > other.ext"
            + " && openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out other.pem -days 2 -extfile other.ext"
            + " && openssl req -newkey rsa:2048 -nodes -keyout client.key -out client.csr -subj /CN=device"
            + " && openssl x509 -req -in client.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out client.pem -days 2"
            + " && openssl pkcs8 -topk8 -nocrypt -in client.key -outform DER -out client.pk8"
            + " && mosquitto_passwd -c -b passwd device secret");
        // Both listeners use the same key and CA; anonymous clients are refused, so every
        // connection needs the password.
        File.WriteAllText(Path.Combine(Folder, "mosquitto.conf"),
            $"user root\nlistener {BrokerPort} 127.0.0.1\ncafile {Folder}/ca.pem\ncertfile {Folder}/server.pem\nkeyfile {Folder}/server.key\n"
            + $"listener {OtherHostPort} 127.0.0.1\ncafile {Folder}/ca.pem\ncertfile {Folder}/other.pem\nkeyfile {Folder}/server.key\n"
            + $"allow_anonymous false\npassword_file {Folder}/passwd\nlog_dest none\n");
        broker = Process.Start("mosquitto", $"-c {Folder}/mosquitto.conf");
        // Waits up to 5 s (50 times 100 ms) for the broker port; it goes on even if the port never
        // opens.
        for (int i = 0; i < 50 && !Listening(BrokerPort); i++) Thread.Sleep(100);

        // The service and notification addresses here must match the ones StartClient connects to.
        File.WriteAllText(Path.Combine(Folder, "services.json"),
            $"{{\"services\":[{{\"serviceName\":\"IoTService\",\"listenAddress\":\"tcp://127.0.0.1:{servicePort}\",\"connectionAddress\":\"tcp://127.0.0.1:{servicePort}\","
            + $"\"notificationConnectionAddress\":\"tcp://127.0.0.1:{notificationPort}\"}}]}}");
        services = Cli.Start(Folder, null, "--StartServices", Path.Combine(Folder, "services.json"));
        // Draining both streams keeps the child from blocking on a full pipe.
        services.StandardOutput.ReadToEndAsync();
        services.StandardError.ReadToEndAsync();
    }

    /// <summary>
    /// A client in its own runtime (one runtime holds one endpoint per service name).
    /// </summary>
    public IotServiceClient StartClient()
    {
        TallelorClientBase<IotMessageTypes.Ids>.AutoStartEnabled = false;
        // Connects to the single service runtime started in the constructor.
        var client = new IotServiceClient(new ServiceConfiguration
        {
            ServiceName = "IoTService",
            ConnectionAddress = $"tcp://127.0.0.1:{servicePort}",
            NotificationConnectionAddress = $"tcp://127.0.0.1:{notificationPort}",
        });
        // Each call starts its own local runtime, so a test can hold several clients.
        TallelorRuntime.CreateBuilder().AddClients(client).StartLocalRuntime();
        return client;
    }

    public ClientInfo Info(string password, int port) => new ClientInfo
    {
        BrokerAddress = "127.0.0.1",
        BrokerPort = port,
        DeviceUserName = "device",
        DevicePassword = password,
        UseCustomTlsCert = true,
        CustomTlsRootCAPath = Path.Combine(Folder, "ca.pem"),
        CustomTlsPublicKeyPath = Path.Combine(Folder, "client.pem"),
        CustomTlsCertPrivateKeyPath = Path.Combine(Folder, "client.pk8"),
    };

    static bool Listening(int port)
    {
        // Being able to open a TCP connection is taken as the broker listening.
        try { using var tcp = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    void Shell(string command)
    {
        // Runs in the fixture folder, so the relative file names land there.
        var process = Process.Start(new ProcessStartInfo("bash", new[] { "-c", command }) { WorkingDirectory = Folder, RedirectStandardError = true, RedirectStandardOutput = true });
        // stderr is read while stdout is read, so neither pipe fills and stalls the child; stderr
        // becomes the failure message.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error.Result);
    }

    public void Dispose()
    {
        // Kills the whole process trees before the folder holding their files is deleted.
        services.Kill(true);
        broker.Kill(true);
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// One broker and service runtime are shared by every test in the class.
/// </summary>
public class IotTests : IClassFixture<IotBroker>
{
    readonly IotBroker fixture;

    public IotTests(IotBroker fixture) => this.fixture = fixture;

    [Fact]
    public void PublishedMessagesArriveUntilUnsubscribed()
    {
        var subscriber = fixture.StartClient();
        var publisher = fixture.StartClient();
        var received = new ConcurrentQueue<TopicMessage>();
        // Only topic notifications are queued; other notification types are ignored.
        subscriber.NotificationReceived += (o, e) =>
        {
            if (e.TransportId == IotMessageTypes.Ids.TopicReceivedNotification) received.Enqueue((TopicMessage)e.NotificationObject);
        };

        var sub = subscriber.CreateClient(fixture.Info("secret", fixture.BrokerPort));
        var pub = publisher.CreateClient(fixture.Info("secret", fixture.BrokerPort));
        // CreateClient returns once connected, so the state is checked right away.
        Assert.Equal(ClientState.Connected, sub.ClientState);
        Assert.Equal(ClientState.Connected, pub.ClientState);

        var topic = new TopicSubscription { ClientId = sub.ClientId, TopicName = "tallelor/test", QualityOfService = TopicQualityOfService.AtLeastOnce };
        Assert.Equal(TopicResultStatus.Success, subscriber.SubscribeTopic(topic).Status);
        Assert.Equal(TopicResultStatus.Success, publisher.PublishTopic(new TopicMessage { ClientId = pub.ClientId, TopicName = "tallelor/test", PayloadString = "one" }).Status);
        Assert.Equal(TopicResultStatus.Success, publisher.PublishTopic(new TopicMessage { ClientId = pub.ClientId, TopicName = "tallelor/test", PayloadString = "two" }).Status);
        // Waits up to 10 s for both messages; the assertion then also checks their order.
        for (int i = 0; i < 100 && received.Count < 2; i++) Thread.Sleep(100);
        Assert.Equal(new[] { "tallelor/test:one", "tallelor/test:two" }, received.Select(m => m.TopicName + ":" + m.PayloadString));

        Assert.Equal(TopicResultStatus.Success, subscriber.UnSubscribeTopic(topic).Status);
        // Published after unsubscribing; one second later the count must still be 2.
        publisher.PublishTopic(new TopicMessage { ClientId = pub.ClientId, TopicName = "tallelor/test", PayloadString = "three" });
        Thread.Sleep(1000);
        Assert.Equal(2, received.Count);

        // Destroying the client reports it as disconnected.
        Assert.Equal(ClientState.Disconnected, subscriber.DestroyClient(new ClientMessage { ClientId = sub.ClientId }).ClientState);
    }

    [Fact]
    public void WrongPasswordOrNoBrokerIsAConnectionError()
    {
        var client = fixture.StartClient();

        // The broker refuses an invalid filter; the reply carries that, not an early success.
        var connected = client.CreateClient(fixture.Info("secret", fixture.BrokerPort));
        // In an MQTT filter '#' must be the last level, so the broker refuses this subscription.
        Assert.Equal(TopicResultStatus.Error, client.SubscribeTopic(new TopicSubscription { ClientId = connected.ClientId, TopicName = "bad/#/filter" }).Status);

        var wrongPassword = client.CreateClient(fixture.Info("wrong", fixture.BrokerPort));
        // A new free port has nothing listening on it.
        var noBroker = client.CreateClient(fixture.Info("secret", Cli.FreePort()));

        Assert.Equal(ClientState.ConnectionError, wrongPassword.ClientState);
        // A refused connection carries a reason in its result text.
        Assert.NotEqual("", wrongPassword.ResultText);
        Assert.Equal(ClientState.ConnectionError, noBroker.ClientState);
    }

    [Fact]
    public void ABrokerCertificateForAnotherHostIsAConnectionError()
    {
        var client = fixture.StartClient();
        // By name, as the host name is what the certificate is checked against.
        var otherHost = fixture.Info("secret", fixture.OtherHostPort);
        // Connecting by name means the certificate, which names only other.example, fails the host
        // check.
        otherHost.BrokerAddress = "localhost";

        Assert.Equal(ClientState.ConnectionError, client.CreateClient(otherHost).ClientState);
        // The same client then connects to the right listener, so the error above comes from the
        // certificate.
        Assert.Equal(ClientState.Connected, client.CreateClient(fixture.Info("secret", fixture.BrokerPort)).ClientState);
    }
}
