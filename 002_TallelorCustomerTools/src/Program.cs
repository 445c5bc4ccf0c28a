using Avalonia;
using System;
using System.Threading;

namespace Tallelor.CustomerTools;

internal class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static int Main(string[] args)
        {
            // These keep the Svg.Skia assembly referenced and loaded before Avalonia starts, so
            // markup using its types can resolve them.
            GC.KeepAlive(typeof(Avalonia.Svg.Skia.SvgImageExtension).Assembly);
            GC.KeepAlive(typeof(Avalonia.Svg.Skia.Svg).Assembly);
            GC.KeepAlive(typeof(Avalonia.Svg.Skia.SvgImage).Assembly);
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Hides the cursor and swallows key presses on a background thread so typing into the console
    /// has no visible effect; it never stops the process exit.
    /// </summary>
    private static void SilenceConsole()
    {
        new Thread(() =>
        {
            Console.CursorVisible = false;
            while (true)
                Console.ReadKey(true);
        })
        { IsBackground = true }.Start();
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect();
}
