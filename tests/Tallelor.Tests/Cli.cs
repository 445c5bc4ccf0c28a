using System.Diagnostics;

namespace Tallelor.Tests;

/// <summary>
/// Runs the built Tallelor.CommandLine apphost, as a user does, and collects what it prints.
/// </summary>
public static class Cli
{
    public static string ExePath => Path.Combine(AppContext.BaseDirectory, "Tallelor.CommandLine");

    public static (int ExitCode, string Output) Run(string workingDirectory, params string[] args)
    {
        var info = new ProcessStartInfo(ExePath) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = workingDirectory ?? AppContext.BaseDirectory };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120000)) process.Kill(true);
        return (process.ExitCode, output + error.Result);
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "tallelor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
