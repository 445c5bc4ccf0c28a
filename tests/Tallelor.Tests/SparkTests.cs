/*
 * Starts an azurite blob store and two SparkServer processes on loopback ports, seeded from a JSON
 * file of accounts and tiers, and gives tests their addresses, a CA bundle and an environment for
 * child CLI runs. The test class gets this fixture through its constructor in the "Spark"
 * collection. It drives the CLI through Cli.Run to build manifests, upload and download releases,
 * and calls SparkTeamClient and SparkManagementClient directly to check container data, connection
 * reuse and token handling. Setup order matters: the blob store must listen before the servers
 * start, and the servers must write their certificate before the bundle is assembled. Dispose
 * kills every process started, including those of a failed setup.
 */
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.Security;

namespace Tallelor.Tests;

/// <summary>
/// Runs azurite and two SparkServer stand-ins (stubs/SparkServer) on free loopback ports: one with
/// the default token lifetimes, one whose access tokens last two seconds for the token refresh tests.
/// Both share one certificate; CaBundle holds the system CAs plus that certificate.
/// </summary>
public sealed class SparkStandIn : IDisposable
{
    /// <summary>
    /// The seed below gives Login this password, and the tests pass both to the CLI and to
    /// LoginToSpark.
    /// </summary>
    public const string Login = "release@example.com", Password = "release-pw";
    /// <summary>A project of another account that Login is a member of.</summary>
    public const string SharedProject = "Shared Project";
    /// <summary>Owns the team "Fleet" and has the Provisioning role without the FactoryPrep feature; the factory account has both.</summary>
    public const string FleetLogin = "fleet@example.com", FactoryLogin = "factory@example.com";
    /// <summary>
    /// All processes run with this as their working directory, and the azurite and server binaries
    /// are resolved under it.
    /// </summary>
    static readonly string Folder = Path.Combine(Cli.RepoRoot, "stubs", "SparkServer");
    /// <summary>
    /// Every process started by Start, in start order; Dispose kills them, and WaitForPort stops
    /// waiting as soon as any of them has exited.
    /// </summary>
    readonly List<Process> processes = [];
    public string Url { get; }
    public string ShortTokenUrl { get; }
    public string CaBundle { get; }
    /// <summary>
    /// A new dictionary on each read, so a test can add variables (as the culture test adds LANG)
    /// without changing what other tests get.
    /// </summary>
    public Dictionary<string, string> Env => new() { ["SSL_CERT_FILE"] = CaBundle };
    // One certificate for both servers (and any later fixture): OpenSSL takes one self-signed "CN=localhost" root only.
    static readonly string CertPfx = Path.Combine(Cli.TempFolder(), "cert.pfx");

    /// <summary>
    /// Environment.SetEnvironmentVariable changes only .NET's own copy of the environment on Unix,
    /// so the native setenv is called to make the variable visible to native code in this process.
    /// </summary>
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    public SparkStandIn()
    {
        var dir = Cli.TempFolder();
        var seed = Path.Combine(dir, "seed.json");
        // Four accounts: an owner with no password whose team is SharedProject, Login as
        // Administrator and member of that team, FleetLogin and FactoryLogin; plus a free and a
        // paid tier.
        File.WriteAllText(seed, $"{{\"accounts\":[{{\"login\":\"owner@example.com\",\"teams\":[\"{SharedProject}\"]}}," +
            $"{{\"login\":\"{Login}\",\"password\":\"{Password}\",\"roles\":[\"Administrator\"],\"features\":[\"TeamSubscriptions\"],\"teams\":[\"{SharedProject}\"]}}," +
            $"{{\"login\":\"{FleetLogin}\",\"password\":\"{Password}\",\"roles\":[\"Provisioning\"],\"teams\":[\"Fleet\"]}}," +
            $"{{\"login\":\"{FactoryLogin}\",\"password\":\"{Password}\",\"roles\":[\"Provisioning\"],\"features\":[\"FactoryPrep\"]}}]," +
            "\"tiers\":[{\"TierID\":\"free\",\"TierName\":\"Free\",\"FreeTier\":true,\"Active\":true},{\"TierID\":\"pro\",\"TierName\":\"Pro\",\"MonthlyPriceId\":\"price_pro\",\"Active\":true}]}");
        // A fixture that throws is never disposed, so it stops what it started itself.
        try
        {
            // Each service gets its own port from Cli.FreePort.
            var blobPort = Cli.FreePort();
            // In-memory persistence means no blob data outlives the fixture, and the host is
            // loopback only.
            Start(Path.Combine(Folder, "node_modules", ".bin", "azurite-blob"), "--blobHost", "127.0.0.1", "--blobPort", blobPort.ToString(),
                "--inMemoryPersistence", "--skipApiVersionCheck", "--loose", "--silent");
            // The servers are given the blob endpoint, so the blob store must be listening before
            // they start.
            WaitForPort(blobPort);
            // StartServer returns only once the port accepts connections, so cert.pem has been
            // written by the time the bundle is built below.
            Url = StartServer(dir, seed, blobPort);
            // Two-second access tokens; the refresh tests sleep three seconds so the token has
            // expired before the next call.
            ShortTokenUrl = StartServer(dir, seed, blobPort, "--access-token-seconds", "2");
            CaBundle = Path.Combine(dir, "ca-cert.pem");
            // Concatenating the system bundle with the server certificate lets clients trust both
            // public CAs and the local HTTPS servers.
            File.WriteAllText(CaBundle, File.ReadAllText("/etc/ssl/certs/ca-certificates.crt") + File.ReadAllText(Path.Combine(dir, "cert.pem")));
            // The in-process clients read the trusted roots through OpenSSL's getenv.
            setenv("SSL_CERT_FILE", CaBundle, 1);
        }
        catch
        {
            // Kills whatever started before the failure; throw; rethrows the original exception
            // with its stack.
            Dispose();
            throw;
        }
    }

    string StartServer(string dir, string seed, int blobPort, params string[] extra)
    {
        // AppContext.BaseDirectory is e.g. bin/Release/net10.0/, whose parent is named "Release",
        // so the server is launched from the same build configuration as the tests.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var port = Cli.FreePort();
        Start("dotnet", [Path.Combine(Folder, "bin", configuration, "net10.0", "SparkServer.dll"), "--urls", $"https://localhost:{port}",
            "--cert-out", Path.Combine(dir, "cert.pem"), "--cert-pfx", CertPfx, "--seed", seed, "--blob-endpoint", $"http://127.0.0.1:{blobPort}/devstoreaccount1", .. extra]);
        WaitForPort(port);
        return $"localhost:{port}";
    }

    void Start(string file, params string[] args)
    {
        // Output is redirected and read asynchronously without a handler, which keeps the pipes
        // drained so a chatty child never blocks on a full buffer; the lines are discarded.
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        var process = Process.Start(info);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Added only after a successful start, so Dispose sees exactly the processes that exist.
        processes.Add(process);
    }

    void WaitForPort(int port)
    {
        // Polls every 200 ms for up to 60 seconds; the sleep sits in the loop's step so it runs
        // only after a failed attempt.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(200))
        {
            try
            {
                // A completed TCP connect is enough to prove something listens; using closes the
                // connection at once.
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (!processes.Any(p => p.HasExited))
            {
            }
        }
        throw new TimeoutException($"nothing listens on {port}");
    }

    /// <summary>
    /// Also called from the constructor's catch, so it must handle a partly filled list.
    /// </summary>
    public void Dispose()
    {
        foreach (var process in processes)
        {
            // Kill(true) kills the whole process tree, including children the dotnet host or
            // azurite launcher started.
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }
}

/// <summary>
/// The Spark client jobs against the SparkServer stand-in: manifest, upload, download, a wrong
/// password, and the token refresh and forced logout of SparkClientBase.
/// </summary>
[Collection("Spark")]
public class SparkTests(SparkStandIn spark)
{
    /// <summary>A release folder with a file in a subfolder and its manifest, made by the CLI.</summary>
    static string CreateRelease(string channel, string version)
    {
        // Each release gets its own temp folder, so tests never share files.
        var folder = Cli.TempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "lib"));
        // A fresh GUID gives 16 random bytes, so every release's app.bin differs and is exactly 16
        // bytes long, as the read-only test expects.
        File.WriteAllBytes(Path.Combine(folder, "app.bin"), Guid.NewGuid().ToByteArray());
        // data.txt holds the channel name, so each channel's file content differs too.
        File.WriteAllText(Path.Combine(folder, "lib", "data.txt"), channel);
        // The CLI writes "<channel>.release.json" into the folder, listing the files it finds
        // there.
        Cli.Run(folder, "--CreateSparkManifest", folder, channel, version);
        return folder;
    }

    string ConnectionFile(string password)
    {
        // A new temp folder per call, so different passwords never overwrite each other's
        // connection file.
        var file = Path.Combine(Cli.TempFolder(), "spark.json");
        File.WriteAllText(file, $"{{\"url\":\"{spark.Url}\",\"login\":\"{SparkStandIn.Login}\",\"password\":\"{password}\"}}");
        return file;
    }

    /// <summary>
    /// Compares whole byte contents, so any corruption or truncation in a round trip fails.
    /// </summary>
    static void AssertSameFile(string expectedFolder, string actualFolder, string path) =>
        Assert.Equal(File.ReadAllBytes(Path.Combine(expectedFolder, path)), File.ReadAllBytes(Path.Combine(actualFolder, path)));

    [Fact]
    public void CreateSparkManifestListsEveryFile()
    {
        var folder = CreateRelease("Manifest Channel", "1.2.3");

        var manifest = File.ReadAllText(Path.Combine(folder, "Manifest Channel.release.json"));
        Assert.Contains("1.2.3", manifest);
        Assert.Contains("app.bin", manifest);
        // Path.Combine gives the platform separator, which is the form the manifest is expected to
        // use.
        Assert.Contains(Path.Combine("lib", "data.txt"), manifest);
    }

    [Fact]
    public void UploadToSparkKeepsTheReleaseVersionAndDownloadBringsBackEveryFile()
    {
        var release = CreateRelease("Upload Channel", "2.0.1");
        // The CLI output is the assertion message, so a failing run shows what the CLI printed.
        var (code, output) = Cli.Run(release, spark.Env, "--UploadToSpark", release, spark.Url, SparkStandIn.Login, SparkStandIn.Password);
        Assert.True(code == 0, output);

        var download = Path.Combine(Cli.TempFolder(), "out");
        (code, output) = Cli.Run(null, spark.Env, "--DownloadFromSpark", ConnectionFile(SparkStandIn.Password), download, "Upload Channel", "2.0.1");

        Assert.True(code == 0, output);
        AssertSameFile(release, download, "app.bin");
        AssertSameFile(release, download, Path.Combine("lib", "data.txt"));
    }

    [Fact]
    public void UploadToSparkWithInfoOverridesTheVersionAndDownloadTakesOneFile()
    {
        var release = CreateRelease("Info Channel", "1.0.0");
        // The last argument, 3.1.4, replaces the manifest's 1.0.0 as the release version.
        var (code, output) = Cli.Run(release, spark.Env, "--UploadToSparkWithInfo", ConnectionFile(SparkStandIn.Password), release, "3.1.4");
        Assert.True(code == 0, output);

        var download = Path.Combine(Cli.TempFolder(), "out");
        // Its exit code is ignored: only the absence of files under the manifest's own version is
        // checked.
        Cli.Run(null, spark.Env, "--DownloadFromSpark", ConnectionFile(SparkStandIn.Password), download, "Info Channel", "1.0.0");
        // Directory.GetFiles would throw if the folder were missing, so this also requires the
        // download to create the folder when a logged-in user finds no matching release.
        Assert.Empty(Directory.GetFiles(download, "*", SearchOption.AllDirectories));
        (code, output) = Cli.Run(null, spark.Env, "--DownloadFromSpark", ConnectionFile(SparkStandIn.Password), download, "Info Channel", "3.1.4", "app.bin");

        Assert.True(code == 0, output);
        AssertSameFile(release, download, "app.bin");
        // Only one file arrives, so lib/data.txt was skipped.
        Assert.Single(Directory.GetFiles(download, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void DownloadUnderAnotherCultureBringsBackTheRelease()
    {
        var release = CreateRelease("Culture Channel", "1.0.0");
        var (code, output) = Cli.Run(release, spark.Env, "--UploadToSpark", release, spark.Url, SparkStandIn.Login, SparkStandIn.Password);
        Assert.True(code == 0, output);

        var download = Path.Combine(Cli.TempFolder(), "out");
        var environment = spark.Env;
        // A German locale, where numbers use a decimal comma; the download must still find version
        // 1.0.0 and bring back the same bytes.
        environment["LANG"] = "de_DE.UTF-8";
        (code, output) = Cli.Run(null, environment, "--DownloadFromSpark", ConnectionFile(SparkStandIn.Password), download, "Culture Channel", "1.0.0");

        Assert.True(code == 0, output);
        AssertSameFile(release, download, "app.bin");
    }

    /// <summary>A release whose manifest names a file in a subfolder by a wildcard.</summary>
    static string CreateWildcardRelease(string channel)
    {
        var folder = CreateRelease(channel, "1.0.0");
        var manifest = Path.Combine(folder, channel + ".release.json");
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("data.txt", "*.txt"));
        return folder;
    }

    [Fact]
    public void WildcardInASubfolderKeepsTheSubfolder()
    {
        var folder = CreateWildcardRelease("Wildcard Channel");
        var path = Path.Combine("lib", "data.txt");

        // Both client classes must expand the wildcard to a key that keeps the lib prefix, not
        // just data.txt.
        Assert.Contains(path, SparkTeamClient.SharedSparkClient.CreateContainerData(folder, ["Wildcard Channel.release.json"], null).FileList.Keys);
        Assert.Contains(path, SparkManagementClient.SharedSparkClient.CreateContainerData(folder, ["Wildcard Channel.release.json"], null).FileList.Keys);
    }

    [Fact]
    public void ReadOnlyReleaseFilesAreRead()
    {
        var folder = CreateRelease("Read-only Channel", "1.0.0");
        var file = Path.Combine(folder, "app.bin");
        // Immutable: not even root may open it for writing.
        Process.Start("chattr", ["+i", file]).WaitForExit();
        try
        {
            // 16 is the GUID byte count written by CreateRelease, so the size comes from actually
            // reading the file.
            Assert.Equal(16, SparkTeamClient.SharedSparkClient.CreateContainerData(folder, ["Read-only Channel.release.json"], null).ReleaseItems[0].Contents.Single(x => x.Path == "app.bin").SizeInBytes);
            Assert.Equal(16, SparkManagementClient.SharedSparkClient.CreateContainerData(folder, ["Read-only Channel.release.json"], null).ReleaseItems[0].Contents.Single(x => x.Path == "app.bin").SizeInBytes);
        }
        finally
        {
            // Clears the flag even when an assertion fails, otherwise the temp file could not be
            // deleted afterwards.
            Process.Start("chattr", ["-i", file]).WaitForExit();
        }
    }

    [Fact]
    public void RefreshTokenStillValidForAnHourEastOfUtc()
    {
        // An unsigned token whose only relevant claim is an expiry one hour after the current UTC
        // time.
        var refresh = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(expires: DateTime.UtcNow.AddHours(1)));
        // Tokyo is nine hours ahead of UTC, so a check that mixed local and UTC times would see
        // this one-hour token as expired.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // TimeZoneInfo caches the local zone; clearing it makes the new TZ take effect, and the
        // finally block does the same to restore the default.
        TimeZoneInfo.ClearCachedData();
        try
        {
            Assert.True(SecurityUtilities.IsRefreshTokenStillValid(refresh));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }
    }

    /// <summary>Established connections on this machine to the given port, IPv4 and IPv6.</summary>
    static int OpenConnections(int port) => new[] { "/proc/self/net/tcp", "/proc/self/net/tcp6" }.SelectMany(File.ReadLines).Skip(1)
        .Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Count(x => x[2].EndsWith($":{port:X4}") && x[3] == "01");

    [Fact]
    public void RestCallsLeaveNoConnectionOpen()
    {
        var client = SparkTeamClient.SharedSparkClient;
        // SharedSparkClient is a single instance used by several tests, and each test logs it in
        // again.
        client.LoginToSpark(spark.Url, SparkEndPointType.Teams, SecurityGroopType.Account, SparkStandIn.Login, SecureLocalStrings.ToSecureString(SparkStandIn.Password));
        // Url is "localhost:<port>", so the part after the colon is the port.
        var port = int.Parse(spark.Url.Split(':')[1]);
        var before = OpenConnections(port);

        // Five calls: if each left its connection open, the count would rise by five.
        for (var i = 0; i < 5; i++) client.GetAvailableReleases();

        // The message reads the count again, so a failure shows the number at the time of
        // reporting.
        Assert.True(OpenConnections(port) <= before, $"{OpenConnections(port)} connections, {before} before the calls");
    }

    [Fact]
    public void WrongPasswordUploadsAndDownloadsNothing()
    {
        var release = CreateRelease("Refused Channel", "1.0.0");
        var (code, output) = Cli.Run(release, spark.Env, "--UploadToSpark", release, spark.Url, SparkStandIn.Login, "wrong");
        Assert.True(code != 0, output);
        // The refused login must surface the HTTP 401 status in the CLI output.
        Assert.Contains("401", output);

        var download = Path.Combine(Cli.TempFolder(), "out");
        (code, output) = Cli.Run(null, spark.Env, "--DownloadFromSpark", ConnectionFile("wrong"), download, "Refused Channel", "1.0.0");
        Assert.True(code != 0, output);
        // With a refused login the download creates no folder at all, unlike a successful login
        // that finds nothing.
        Assert.False(Directory.Exists(download));
        // With the right password nothing arrives either, which proves the refused upload stored
        // nothing.
        Cli.Run(null, spark.Env, "--DownloadFromSpark", ConnectionFile(SparkStandIn.Password), download, "Refused Channel", "1.0.0");
        Assert.Empty(Directory.GetFiles(download, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ExpiredAccessTokenIsRefreshedAndTheCallReplayed()
    {
        var client = SparkTeamClient.SharedSparkClient;
        var first = client.LoginToSpark(spark.ShortTokenUrl, SparkEndPointType.Teams, SecurityGroopType.Account, SparkStandIn.Login, SecureLocalStrings.ToSecureString(SparkStandIn.Password));
        // Three seconds outlasts the two-second access token of ShortTokenUrl.
        Thread.Sleep(3000);

        Assert.NotNull(client.GetAvailableReleases());
        // A different token shows the client refreshed it and then replayed the call, which still
        // returned releases.
        Assert.NotEqual(first.Token, client.CurrentAuthorization.Token);
    }

    [Fact]
    public void RefusedRefreshLogsOut()
    {
        var client = SparkTeamClient.SharedSparkClient;
        WebException logout = null;
        // The last argument records the exception the client reports when it logs out.
        client.LoginToSpark(spark.ShortTokenUrl, SparkEndPointType.Teams, SecurityGroopType.Account, SparkStandIn.Login, SecureLocalStrings.ToSecureString(SparkStandIn.Password), ex => logout = ex);
        using (var http = new HttpClient())
            http.PostAsync($"https://{spark.ShortTokenUrl}/_test/revoke?login={SparkStandIn.Login}", null).Result.EnsureSuccessStatusCode();
        Thread.Sleep(3000);

        // The refused refresh turns the call into an HttpRequestException, and the client also
        // reports the logout through the callback and clears its authorization.
        Assert.Throws<HttpRequestException>(() => client.GetAvailableReleases());
        Assert.NotNull(logout);
        Assert.Null(client.CurrentAuthorization);
    }
}
