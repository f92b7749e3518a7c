/*
 * Serves JSON feeds from an HttpListener on the loopback address and checks UpdateServiceCross
 * against them: a newer release, the same version, no release for this platform, and a port with
 * nothing listening. It then goes through MainView's update button to show that the view uses
 * App.UpdateFeed and offers the download.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PdfCentral.Cross;

namespace PdfCentral.Cross.Tests;

public class UpdateTests
{
    private static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped so HttpListener can
        // bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [AvaloniaFact]
    public async Task Check_reads_the_feed_served_on_this_machine()
    {
        // One feed a path, served by the test on 127.0.0.1.
        var feeds = new Dictionary<string, string>
        {
            ["/newer.json"] = $$$$"""{"notes":"Faster pages.","platforms":{"{{{{UpdateServiceCross.PlatformKey}}}}":{"version":"v9.1.0-beta","url":"https://example.test/v9"}}}""",
            ["/same.json"] = $$$$"""{"platforms":{"{{{{UpdateServiceCross.PlatformKey}}}}":{"version":"{{{{UpdateServiceCross.CurrentVersion}}}}"}}}""",
            ["/other.json"] = """{"platforms":{"plan9":{"version":"9.0.0"}}}""",
        };
        string root = $"http://127.0.0.1:{FreePort()}";
        using var listener = new HttpListener();
        listener.Prefixes.Add(root + "/");
        listener.Start();
        // Answers each request with the feed for its path while the listener runs.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(feeds[ctx.Request.Url!.AbsolutePath]);
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        var service = new UpdateServiceCross();

        var newer = await service.CheckAsync(root + "/newer.json");
        Assert.True(newer.UpdateAvailable);
        Assert.Equal(("v9.1.0-beta", "https://example.test/v9", "Faster pages."), (newer.NewVersion, newer.DownloadUrl, newer.Notes));
        var same = await service.CheckAsync(root + "/same.json");
        Assert.False(same.UpdateAvailable);
        Assert.Null(same.Error);
        // A feed without this platform's key gives this error.
        Assert.Equal("No release for this platform.", (await service.CheckAsync(root + "/other.json")).Error);
        // A fresh port with nothing listening on it must give an error.
        Assert.NotNull((await service.CheckAsync($"http://127.0.0.1:{FreePort()}/version.json")).Error);

        // The view asks the feed that the start command named, and offers the download.
        App.UpdateFeed = root + "/newer.json";
        var (_, view) = TestApp.ShowView();
        view.Find<Button>("UpdateButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestApp.WaitFor(() => view.Find<Button>("DownloadButton").IsVisible);
        Assert.StartsWith("Version v9.1.0-beta is available", view.Find<TextBlock>("UpdateText").Text);
    }
}
