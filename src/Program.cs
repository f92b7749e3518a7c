/*
 * Reads the command line into App's static settings and then starts Avalonia with the classic
 * desktop lifetime. An option that takes a value consumes the next argument. Any other argument
 * becomes the startup file, and the last one given wins. The full args array is still passed on to
 * the lifetime.
 */
using System.Globalization;
using Avalonia;

namespace PdfCentral.Cross;

public static class Program
{
    // Usage: [FILE.pdf] [--screenshot PATH] [--screenshot-delay SECONDS] [--update-feed URL]
    [STAThread]
    public static int Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // next is null for the last argument, so an option there fails its guard and is taken
            // as the startup file.
            string? next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--screenshot" when next != null: App.ScreenshotPath = next; i++; break;
                case "--screenshot-delay" when next != null:
                    // The invariant culture makes "1.5" parse the same under every locale.
                    App.ScreenshotDelaySeconds = double.Parse(next, CultureInfo.InvariantCulture); i++; break;
                case "--update-feed" when next != null: App.UpdateFeed = next; i++; break;
                default: App.StartupFile = args[i]; break;
            }
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
