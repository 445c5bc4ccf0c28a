using Avalonia;
using Avalonia.Headless;
using Tallelor.CustomerTools;

[assembly: AvaloniaTestApplication(typeof(Tallelor.Tests.CustomerToolsApp))]

namespace Tallelor.Tests;

/// <summary>
/// The desktop app's own App on Avalonia's headless platform: [AvaloniaFact] tests run on its UI thread.
/// </summary>
public static class CustomerToolsApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
