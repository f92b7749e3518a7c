using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using PdfCentral.Cross;

[assembly: AvaloniaTestApplication(typeof(PdfCentral.Cross.Tests.TestApp))]

namespace PdfCentral.Cross.Tests;

/// <summary>The program's own App on Avalonia's headless platform, drawing with Skia so bitmaps hold pixels.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>A MainView in a shown window, as App puts it.</summary>
    public static (Window, MainView) ShowView()
    {
        var view = new MainView();
        var window = new Window { Width = 1000, Height = 800, Content = view };
        window.Show();
        return (window, view);
    }

    /// <summary>Runs the UI queue until the condition holds; the engine answers from its own thread.</summary>
    public static async Task WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            await Task.Delay(10);
        }
        Assert.True(condition());
    }

    public static T Find<T>(this Control view, string name) where T : Control => view.FindControl<T>(name)!;
}
