using System.Reflection;
using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Tallelor.CustomerTools;

[assembly: AvaloniaTestApplication(typeof(Tallelor.Tests.CustomerToolsApp))]
// One UI thread dispatcher for the run: the app's pollers post to it from their own threads, and a
// dispatcher reset between tests would let such a post make one that cannot wait for an async test.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Tallelor.Tests;

/// <summary>
/// The desktop app's own App on Avalonia's headless platform: [AvaloniaFact] tests run on its UI thread.
/// Tests that touch the app's settings run as [AvaloniaFact], so these folders are set first.
/// </summary>
public static class CustomerToolsApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The app's settings, key ring and downloads go to a folder of this run, not the user's.
        var home = Cli.TempFolder();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        // GetFolderPath gives "" for a folder that does not exist, and the app's paths would be relative.
        Directory.CreateDirectory(Path.Combine(home, "config"));
        Directory.CreateDirectory(Path.Combine(home, "data"));
        // The displays the app polls and acts on are loopback ones from its first start.
        DisplaysTests.SeedConnections();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With(DispatchProxy.Create<IStorageProviderFactory, DisplaysTests.Picker>());
    }
}
