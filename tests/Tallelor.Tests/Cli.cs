using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit.Abstractions;

// Tests share fixed ports (SystemService 5001) and the PlatformSupport folder beside the program, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tallelor.Tests.AppTestsLast", "Tallelor.Tests")]

namespace Tallelor.Tests;

/// <summary>
/// Runs the built Tallelor.CommandLine apphost, as a user does, inside the device stand-in
/// (stubs/device/run), so that this machine's /usr/local/Tallelor, /etc and services stay untouched.
/// </summary>
public static class Cli
{
    public static string ExePath => Path.Combine(AppContext.BaseDirectory, "Tallelor.CommandLine");

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Tallelor.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public static string DeviceRun => Path.Combine(RepoRoot, "stubs", "device", "run");

    /// <summary>
    /// Starts the program inside the device stand-in; the caller reads its output and waits.
    /// </summary>
    public static Process Start(string workingDirectory, IDictionary<string, string> environment, params string[] args)
    {
        var info = new ProcessStartInfo(DeviceRun) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = workingDirectory ?? AppContext.BaseDirectory };
        info.ArgumentList.Add(ExePath);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (environment != null) foreach (var item in environment) info.Environment[item.Key] = item.Value;
        return Process.Start(info);
    }

    public static (int ExitCode, string Output) Run(string workingDirectory, params string[] args) => Run(workingDirectory, null, args);

    public static (int ExitCode, string Output) Run(string workingDirectory, IDictionary<string, string> environment, params string[] args)
    {
        using var process = Start(workingDirectory, environment, args);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(300000)) process.Kill(true);
        return (process.ExitCode, output + error.Result);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Returns once something listens on host:port; throws after the given time or when the process has ended.</summary>
    public static void WaitForPort(string host, int port, Process process, int seconds)
    {
        for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try
            {
                using var client = new TcpClient(host, port);
                return;
            }
            catch (SocketException) when (watch.Elapsed < TimeSpan.FromSeconds(seconds) && !process.HasExited)
            {
            }
        }
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "tallelor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>
/// Runs the desktop app's test classes after the others, in a fixed order: each app window the
/// tests open keeps polling its display from the pool threads, which would slow the NetMQ tests after them.
/// </summary>
public class AppTestsLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(x => x.DisplayName.Contains("Spark") || x.DisplayName.Contains("CustomerTools") || x.DisplayName.Contains("PackageEditor")
            || x.DisplayName.Contains("CanSetup")).ThenBy(x => x.DisplayName, StringComparer.Ordinal);
}
