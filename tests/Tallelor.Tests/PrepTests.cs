using System.Diagnostics;

namespace Tallelor.Tests;

public class PrepTests
{
    [Fact]
    public void LocalUbuntu64PrepWritesAFactoryFolderThatVerifies()
    {
        PackageTests.CreateApplication();
        var folder = Cli.TempFolder();
        File.WriteAllText(Path.Combine(folder, "target.json"), "{\"platformFamily\":\"Ubuntu64\",\"platformQualifier\":\"Desktop\"}");
        File.WriteAllText(Path.Combine(folder, "spark.json"), "{}");

        // Prep and Verify run in one device stand-in, so Verify sees what Prep wrote.
        var info = new ProcessStartInfo(Cli.DeviceRun) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        foreach (var arg in new[] { "sh", "-c", $"'{Cli.ExePath}' --Prep target.json spark.json && '{Cli.ExePath}' --Verify && ls /usr/local/Tallelor/factory/hardware" }) info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("Platform Folder /usr/local/Tallelor/factory is Valid", output);
        Assert.Contains("Manifest.sig", output);
        Assert.Contains("DevicePublicKey.cert", output);
    }
}
