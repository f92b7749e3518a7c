/*
 * Drives MainView in a headless Avalonia window. It finds named controls, raises clicks and Enter
 * keys, and waits for the async updates with WaitFor. The tests cover the empty start, opening and
 * rendering, the password flow, zoom, search highlights, outline and link navigation, and the
 * signature banner. The last test runs the built app as a process under xvfb-run and checks the
 * screenshot it writes.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using PdfCentral.Cross;
using static PdfCentral.Cross.Tests.TestApp;

namespace PdfCentral.Cross.Tests;

public class ViewTests
{
    private static void Click(Control view, string button) =>
        view.Find<Button>(button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Enter(Control view, string box, string text)
    {
        var textBox = view.Find<TextBox>(box);
        textBox.Text = text;
        textBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
    }

    /// <summary>
    /// Child 1 of each page grid is the Viewbox that OpenAsync adds after the Image.
    /// </summary>
    private static Canvas Overlay(Control view, int page) =>
        (Canvas)((Viewbox)((Grid)view.Find<StackPanel>("Pages").Children[page]).Children[1]).Child!;

    private static async Task<MainView> OpenSample(string file = "sample.pdf")
    {
        var (_, view) = ShowView();
        view.QueueOpen(Data(file));
        // Waits for both values, because PageBox is set only once the new slots are laid out and
        // UpdateVisiblePages has run.
        await WaitFor(() => view.Find<TextBlock>("FileText").Text == file && view.Find<TextBox>("PageBox").Text == "1");
        return view;
    }

    private static string Page(Control view) => view.Find<TextBox>("PageBox").Text!;

    [AvaloniaFact]
    public void Starts_with_a_toolbar_and_an_open_button()
    {
        var (_, view) = ShowView();
        Assert.Contains("tool", view.Find<Button>("OpenButton").Classes);
        Assert.True(view.Find<StackPanel>("EmptyState").IsVisible);
        var open = view.Find<Button>("EmptyOpenButton");
        Assert.Equal(("Open PDF", true), (open.Content, open.Classes.Contains("accent")));
    }

    [AvaloniaFact]
    public async Task Opens_lays_out_and_renders_pages_and_reports_bad_files()
    {
        var view = await OpenSample();
        var pages = view.Find<StackPanel>("Pages").Children.Cast<Grid>().ToList();
        Assert.Equal(3, pages.Count);
        Assert.Equal((612, 792), (pages[1].Width, pages[1].Height));
        Assert.Equal("/ 3", view.Find<TextBlock>("PageCountText").Text);
        Assert.False(view.Find<TextBlock>("ErrorText").IsVisible);
        // At zoom 1 and scaling 1, a 612-point page renders 612 pixels wide.
        await WaitFor(() => ((Image)pages[0].Children[0]).Source is Bitmap { PixelSize.Width: 612 });
        // The third page lies below the viewport, so it has no bitmap yet.
        Assert.Null(((Image)pages[2].Children[0]).Source);   // not in view yet

        Enter(view, "PageBox", "3");
        await WaitFor(() => ((Image)pages[2].Children[0]).Source != null);
        Assert.Equal("3", Page(view));

        // A file that is no PDF shows the engine's error and leaves the open document alone.
        await view.OpenAsync(typeof(MainView).Assembly.Location);
        Assert.Equal("Could not open PDF (pdfium error 3).", view.Find<TextBlock>("ErrorText").Text);
        Assert.Equal(3, view.Find<StackPanel>("Pages").Children.Count);

        await view.OpenAsync(Data("signed.pdf"));
        Assert.Single(view.Find<StackPanel>("Pages").Children);
        Assert.False(view.Find<TextBlock>("ErrorText").IsVisible);
    }

    [AvaloniaFact]
    public async Task Asks_for_the_password_until_it_is_right()
    {
        var (_, view) = ShowView();
        view.QueueOpen(Data("locked.pdf"));
        await WaitFor(() => view.Find<StackPanel>("PasswordBar").IsVisible);
        Assert.False(view.Find<TextBlock>("ErrorText").IsVisible);
        Enter(view, "PasswordBox", "wrong");
        await WaitFor(() => view.Find<TextBlock>("ErrorText").Text == "Could not open PDF (pdfium error 4).");
        Assert.True(view.Find<StackPanel>("PasswordBar").IsVisible);
        view.Find<TextBox>("PasswordBox").Text = "secret";
        Click(view, "UnlockButton");
        await WaitFor(() => view.Find<TextBlock>("PageCountText").Text == "/ 3");
        Assert.False(view.Find<StackPanel>("PasswordBar").IsVisible);
    }

    [AvaloniaFact]
    public async Task Zoom_lays_out_and_renders_again()
    {
        var view = await OpenSample();
        Click(view, "ZoomInButton");
        var first = (Grid)view.Find<StackPanel>("Pages").Children[0];
        // 612 × 1.25 = 765.
        Assert.Equal(765, first.Width);
        await WaitFor(() => ((Image)first.Children[0]).Source is Bitmap { PixelSize.Width: 765 });
        Assert.Equal("125%", view.Find<TextBlock>("ZoomText").Text);
    }

    [AvaloniaFact]
    public async Task Search_highlights_each_match_on_its_page()
    {
        var view = await OpenSample();
        Enter(view, "SearchBox", "hello");
        await WaitFor(() => view.Find<TextBlock>("MatchText").Text == "1 of 3");
        Click(view, "NextMatchButton");
        // Highlights are the only overlay children with IsHitTestVisible false; link areas stay
        // hit-testable.
        await WaitFor(() => Overlay(view, 1).Children.Any(c => !c.IsHitTestVisible));
        Assert.Equal("2 of 3", view.Find<TextBlock>("MatchText").Text);
        Assert.DoesNotContain(Overlay(view, 0).Children, c => !c.IsHitTestVisible);
        Assert.Equal("2", Page(view));

        // The marks stand on the chars of "hello" (index 15 of page 2's text).
        using var doc = await PdfEngine.OpenAsync(Data("sample.pdf"));
        var boxes = (await doc.GetPageTextAsync(1)).Boxes[15..20];
        var marks = Overlay(view, 1).Children.Where(c => !c.IsHitTestVisible)
            .Select(c => new Rect(Canvas.GetLeft(c), Canvas.GetTop(c), c.Width, c.Height));
        // Each mark must equal its character's box exactly, in points.
        Assert.Equal(boxes, marks);

        // An empty query clears the count and the highlights at once.
        Enter(view, "SearchBox", "");
        Assert.Equal("", view.Find<TextBlock>("MatchText").Text);
        Assert.DoesNotContain(Overlay(view, 1).Children, c => !c.IsHitTestVisible);
    }

    [AvaloniaFact]
    public async Task Picking_an_outline_node_shows_its_page()
    {
        var view = await OpenSample();
        var panel = view.Find<BookmarkPanel>("Bookmarks");
        await WaitFor(() => panel.IsVisible);
        var tree = panel.Find<TreeView>("Tree");
        var roots = (BookmarkNode[])tree.ItemsSource!;
        tree.SelectedItem = roots[1];
        await WaitFor(() => Page(view) == "2");
        // Zoomed in, page 3 is tall enough to put Section Three's line (500 pt up) at the top.
        Click(view, "ZoomInButton");
        Click(view, "ZoomInButton");
        tree.SelectedItem = roots[1].Children[0];
        await WaitFor(() => Page(view) == "3");
        double zoom = 1.25 * 1.25, pageTop = 12 + 2 * (792 * zoom + 12);
        Assert.Equal(pageTop + (792 - 500) * zoom, view.Find<ScrollViewer>("Scroller").Offset.Y, 3);
    }

    [AvaloniaFact]
    public async Task Clicking_a_page_link_shows_its_target()
    {
        var view = await OpenSample();
        var window = (Window)TopLevel.GetTopLevel(view)!;
        Enter(view, "PageBox", "2");
        await WaitFor(() => Overlay(view, 1).Children.Count == 2);
        var link = Overlay(view, 1).Children[0];
        // The center of the link is turned into window coordinates, so the mouse press lands on
        // the link's border.
        var point = link.TranslatePoint(new Point(link.Width / 2, link.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        await WaitFor(() => Page(view) == "3");
    }

    [AvaloniaFact]
    public async Task Signed_document_shows_a_banner_and_an_unsigned_one_none()
    {
        var view = await OpenSample("signed.pdf");
        await WaitFor(() => view.Find<Border>("SignatureBanner").IsVisible);
        var text = view.Find<TextBlock>("SignatureText").Text!;
        Assert.StartsWith("Signatures: Warning\nJane Signer (issued by Jane Signer) · Reason: Approved by the board", text);
        Assert.EndsWith("Signed and unchanged, but the signer's identity is not trusted.", text);
        await view.OpenAsync(Data("sample.pdf"));
        Assert.False(view.Find<Border>("SignatureBanner").IsVisible);
    }

    [Fact]
    public void Screenshot_run_writes_the_window_and_exits()
    {
        string png = Path.Combine(Path.GetTempPath(), $"shot-{Guid.NewGuid():N}.png");
        // Runs the built app under xvfb-run with a screenshot path and a one-second delay.
        var start = new ProcessStartInfo("xvfb-run", ["-a", "dotnet", typeof(App).Assembly.Location,
            Data("sample.pdf"), "--screenshot", png, "--screenshot-delay", "1"]);
        using var run = Process.Start(start)!;
        Assert.True(run.WaitForExit(60_000));
        Assert.Equal(0, run.ExitCode);
        // The file must start with the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(png)[..4]);
        File.Delete(png);
    }
}
