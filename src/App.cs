/*
 * Sets up the Avalonia application: it loads the XAML, builds one MainView and hosts it either in
 * a desktop window or as a single-view main view. Static properties are set before startup and
 * read during framework initialization. A startup file, if given, is queued on the view for
 * opening. In desktop mode with a screenshot path set, the window is captured after a delay and
 * the app then shuts down.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace PdfCentral.Cross;

public class App : Application
{
    public static string? StartupFile { get; set; }

    public static string? ScreenshotPath { get; set; }

    /// <summary>
    /// Seconds to wait after the window opens before capturing; the default 3.0 gives a
    /// three-second wait.
    /// </summary>
    public static double ScreenshotDelaySeconds { get; set; } = 3.0;

    public static string UpdateFeed { get; set; } = UpdateServiceCross.DefaultFeed;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var view = new MainView();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow { Content = view };
            desktop.MainWindow = window;

            if (!string.IsNullOrEmpty(ScreenshotPath))
            {
                // Scheduling begins only once the window has opened, so the delay counts from that
                // moment.
                window.Opened += (_, _) => ScheduleScreenshot(window);
            }
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            single.MainView = view;
        }

        if (!string.IsNullOrEmpty(StartupFile))
        {
            view.QueueOpen(StartupFile);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ScheduleScreenshot(Window window)
    {
        var timer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(ScreenshotDelaySeconds),
        };
        timer.Tick += (_, _) =>
        {
            // Stopping the timer first makes the capture run once.
            timer.Stop();
            try
            {
                var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new Avalonia.PixelSize(
                        Math.Max(1, (int)window.Bounds.Width),
                        Math.Max(1, (int)window.Bounds.Height)),
                    new Avalonia.Vector(96, 96));
                bmp.Render(window);
                using var fs = System.IO.File.Create(ScreenshotPath!);
                bmp.Save(fs);
            }
            catch
            {
                // screenshot failed; continue with shutdown
            }

            // Shutdown follows whether or not the capture succeeded.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        };
        timer.Start();
    }
}
