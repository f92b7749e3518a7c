/*
 * Shows one PDF at a time: it keeps the open PdfEngine and one PageSlot per page, stacked in the
 * Pages panel inside Scroller. OpenAsync replaces the current document only after the new one
 * opens. It fetches every page size first, so the layout math in LayoutPages, PageTop and
 * UpdateVisiblePages can read sizes synchronously, and then builds the slots. Scrolling calls
 * UpdateVisiblePages, which starts renders and link loads for the pages in view and frees the
 * bitmaps of the rest. Each async method captures _doc before awaiting and drops its result if
 * _doc has changed since. This is how a newer open, zoom or search overtakes older work. Search
 * runs in chunks under a token that can be cancelled, and its highlights share each page's overlay
 * canvas with the link areas.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace PdfCentral.Cross;

/// <summary>
/// The viewer: toolbar, pages in one vertical scroll, outline, search, links, signatures and the
/// update check. Every document call is awaited from PdfEngine, so the UI thread never waits on
/// PDFium.
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// PageTop and UpdateVisiblePages add this before the first page and after each page, so it
    /// must equal the XAML values or computed offsets drift away from where pages are actually laid
    /// out.
    /// </summary>
    private const double Gap = 12;          // Pages' Margin and Spacing in MainView.axaml
    private const int SearchChunk = 16;     // pages per SearchAsync call, so early matches show early

    /// <summary>
    /// The Root grid holds the bitmap with a Viewbox on top of it, and the Viewbox holds Overlay
    /// sized in points, so anything placed on Overlay keeps PDF coordinates at every zoom.
    /// </summary>
    private sealed class PageSlot
    {
        public readonly Grid Root = new();
        public readonly Image Image = new() { Stretch = Stretch.Fill };
        // Links and highlights sit here in PDF points; the Viewbox scales them with the page.
        public readonly Canvas Overlay = new();
        /// <summary>
        /// RenderedScale is the scale of the bitmap now shown and RenderingScale the scale of the
        /// render in flight; zero means none.
        /// </summary>
        public double RenderedScale, RenderingScale;
        /// <summary>
        /// Set before the fetch starts, so each slot loads its links once, even if its page scrolls
        /// away and back.
        /// </summary>
        public bool LinksLoaded;
    }

    private PdfEngine? _doc;
    private readonly List<PageSlot> _slots = new();
    private double _zoom = 1.0;
    /// <summary>
    /// Index of the page that shows the most of itself in the viewport; page stepping and SetZoom
    /// start from it.
    /// </summary>
    private int _current;
    /// <summary>
    /// _pendingPath waits for OnLoaded, _lockedPath is the file waiting for a password, and
    /// _downloadUrl is what the Download button opens.
    /// </summary>
    private string? _pendingPath, _lockedPath, _downloadUrl;
    private CancellationTokenSource? _searchCts;
    private readonly List<SearchMatch> _matches = new();
    /// <summary>
    /// -1 means no match is selected yet; SearchAsync jumps to the first match only while it is
    /// still -1.
    /// </summary>
    private int _matchIndex = -1;
    /// <summary>
    /// Only the highlight borders are kept here, so ClearHighlights removes them and leaves the
    /// link areas on the same canvases.
    /// </summary>
    private readonly List<Control> _highlights = new();

    public MainView()
    {
        InitializeComponent();
        OpenButton.Click += (_, _) => _ = PickAndOpenAsync();
        EmptyOpenButton.Click += (_, _) => _ = PickAndOpenAsync();
        // Indices past either end are passed on as they are; ScrollToPage ignores pages out of
        // range.
        PrevPageButton.Click += (_, _) => ScrollToPage(_current - 1);
        NextPageButton.Click += (_, _) => ScrollToPage(_current + 1);
        // Each step multiplies or divides by 1.25, so zooming in and then out returns to the same
        // zoom unless SetZoom clamped it.
        ZoomInButton.Click += (_, _) => SetZoom(_zoom * 1.25);
        ZoomOutButton.Click += (_, _) => SetZoom(_zoom / 1.25);
        // These can pass -1 or Count; GoToMatchAsync wraps them around.
        PrevMatchButton.Click += (_, _) => _ = GoToMatchAsync(_matchIndex - 1);
        NextMatchButton.Click += (_, _) => _ = GoToMatchAsync(_matchIndex + 1);
        UpdateButton.Click += (_, _) => _ = CheckForUpdatesAsync();
        DownloadButton.Click += (_, _) => _ = LaunchAsync(_downloadUrl);
        // A retry passes the box text, or "" if it is null, and never null. So after a wrong
        // password OpenAsync shows the error instead of only the bar again.
        Action unlock = () => _ = OpenAsync(_lockedPath!, PasswordBox.Text ?? "");
        UnlockButton.Click += (_, _) => unlock();
        OnEnter(PasswordBox, unlock);
        OnEnter(SearchBox, () => _ = SearchAsync());
        OnEnter(PageBox, () =>
        {
            // "3" scrolls to index 2. Text that is not a number scrolls nowhere, and the box is
            // then rewritten with the current page.
            if (int.TryParse(PageBox.Text, out int n)) ScrollToPage(n - 1);
            PageBox.Text = (_current + 1).ToString(CultureInfo.InvariantCulture);
        });
        Scroller.ScrollChanged += (_, _) => UpdateVisiblePages();
        // Outline nodes carry a bottom-up y, so the node's own line comes to the top of the view.
        Bookmarks.NodePicked += node => ScrollToPage(node.PageIndex, node.YUpPts);
    }

    private static void OnEnter(TextBox box, Action action) =>
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; action(); } };

    /// <summary>Opens the file now, or as soon as the view is loaded and can show it.</summary>
    public void QueueOpen(string path)
    {
        // Until the view is loaded, only the last queued path is kept; a later call overwrites an
        // earlier one.
        if (IsLoaded) _ = OpenAsync(path);
        else _pendingPath = path;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (_pendingPath is { } path)
        {
            // Cleared before opening, so the queued path opens only once.
            _pendingPath = null;
            _ = OpenAsync(path);
        }
    }

    private async Task PickAndOpenAsync()
    {
        // Without a top level there is no StorageProvider to show the picker with.
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open PDF",
            FileTypeFilter = new[] { FilePickerFileTypes.Pdf },
        });
        // Only the first file is used, and one with no local path is ignored, because PdfEngine
        // opens by path.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) await OpenAsync(path);
    }

    public async Task OpenAsync(string path, string? password = null)
    {
        PdfEngine doc;
        try
        {
            // The document already shown stays open until this call succeeds.
            doc = await PdfEngine.OpenAsync(path, password);
        }
        catch (Exception ex)
        {
            // PDFium's error 4: a password is needed, or the one given is wrong; ask (again). The
            // document shown before, if any, stays open.
            _lockedPath = ex.Message.Contains("pdfium error 4)") ? path : null;
            PasswordBar.IsVisible = _lockedPath != null;
            // On the first attempt at a locked file only the password bar shows. Once a password
            // was given, or for any other failure, the engine's message is shown.
            ShowError(_lockedPath != null && password == null ? null : ex.Message);
            return;
        }

        ShowError(null);
        PasswordBar.IsVisible = false;
        PasswordBox.Text = "";
        // Closing before _doc is set makes every pending render, link or search task see a
        // different document and drop its result.
        CloseDocument();
        _doc = doc;
        // Every page size is fetched here, because the loop below and the layout methods call
        // GetPageSize synchronously for each page.
        await doc.PrefetchAllSizesAsync();
        // Another OpenAsync may have replaced this document during the await; that call builds its
        // own slots.
        if (_doc != doc) return;

        for (int p = 0; p < doc.PageCount; p++)
        {
            var slot = new PageSlot();
            slot.Root.Background = Brushes.White;
            slot.Root.Children.Add(slot.Image);
            // Overlay takes the page size in points and the Viewbox stretches it to the zoomed
            // Root. For example, a 612×792 page at zoom 1.25 gets a 765×990 root, so overlay
            // content is scaled by 1.25.
            var size = doc.GetPageSize(p);
            slot.Overlay.Width = size.Width;
            slot.Overlay.Height = size.Height;
            slot.Root.Children.Add(new Viewbox { Stretch = Stretch.Fill, Child = slot.Overlay });
            _slots.Add(slot);
            Pages.Children.Add(slot.Root);
        }
        LayoutPages();
        EmptyState.IsVisible = false;
        Scroller.IsVisible = true;
        Scroller.Offset = default;
        FileText.Text = doc.FileName;
        PageCountText.Text = $"/ {doc.PageCount}";
        _current = 0;
        if (TopLevel.GetTopLevel(this) is Window window) window.Title = $"{doc.FileName} - PDF Viewer";
        // Called directly, so the first pages start rendering without waiting for a scroll event.
        UpdateVisiblePages();

        // The outline and signatures load after the pages are shown, and each await checks again
        // that this document is still the open one.
        var outline = await doc.GetBookmarksAsync();
        if (_doc != doc) return;
        Bookmarks.Show(outline);
        var signatures = await doc.GetSignaturesAsync();
        if (_doc == doc) ShowSignatures(signatures);
    }

    private void CloseDocument()
    {
        // Cancelling stops a running search from adding matches of the old document; its matches
        // and highlights point at pages that are about to be removed.
        _searchCts?.Cancel();
        _matches.Clear();
        _matchIndex = -1;
        ClearHighlights();
        MatchText.Text = "";
        // Bitmaps are disposed before the slots are dropped, keeping the rule that every Source
        // leaving an Image is disposed.
        foreach (var slot in _slots) (slot.Image.Source as IDisposable)?.Dispose();
        _slots.Clear();
        Pages.Children.Clear();
        // The engine is disposed last, after the UI no longer refers to its pages.
        _doc?.Dispose();
        _doc = null;
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message;
        // Passing null hides the error line.
        ErrorText.IsVisible = message != null;
    }

    // ---------- Layout, scrolling and rendering ----------

    private void LayoutPages()
    {
        for (int p = 0; p < _slots.Count; p++)
        {
            var size = _doc!.GetPageSize(p);
            // Points times zoom give the layout size; 612 points at zoom 1.25 give 765.
            _slots[p].Root.Width = size.Width * _zoom;
            _slots[p].Root.Height = size.Height * _zoom;
        }
    }

    private double PageTop(int page)
    {
        double y = Gap;
        // Adds each earlier page's zoomed height plus a gap. With three 792-point pages at zoom 1,
        // page 2 starts at 12 + 2 × (792 + 12) = 1620. This walks every earlier page on each call.
        for (int p = 0; p < page; p++) y += _doc!.GetPageSize(p).Height * _zoom + Gap;
        return y;
    }

    /// <summary>Scrolls a page to the top; yUpPts (PDF bottom-up points) puts that line at the top.</summary>
    private void ScrollToPage(int page, double yUpPts = double.NaN)
    {
        if (_doc == null || page < 0 || page >= _doc.PageCount) return;
        double y = PageTop(page);
        // yUpPts counts up from the page bottom, so height minus yUpPts is the distance down from
        // the top. On a 792-point page a line at 500 lies 292 points down, times the zoom. Values
        // above the top clamp to 0.
        if (!double.IsNaN(yUpPts)) y += Math.Max(0, _doc.GetPageSize(page).Height - yUpPts) * _zoom;
        // The horizontal offset is left as it is.
        Scroller.Offset = new Vector(Scroller.Offset.X, y);
    }

    private void SetZoom(double zoom)
    {
        // Captured before the layout changes, so the page that was current before the zoom is the
        // one scrolled back to.
        int page = _current;
        _zoom = Math.Clamp(zoom, 0.25, 5);
        ZoomText.Text = $"{Math.Round(_zoom * 100)}%";
        LayoutPages();
        // Lay out at once so the page that was current can be scrolled to in the new extent.
        UpdateLayout();
        ScrollToPage(page);
    }

    private void UpdateVisiblePages()
    {
        if (_doc == null) return;
        // best holds the largest visible height found so far, which decides _current.
        double top = Scroller.Offset.Y, bottom = top + Scroller.Viewport.Height, best = 0;
        // Bitmaps are rendered in device pixels, so zoom 1.25 on a screen with RenderScaling 2
        // renders at 2.5.
        double scale = _zoom * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
        double y = Gap;
        for (int p = 0; p < _slots.Count; p++)
        {
            var slot = _slots[p];
            double h = _doc.GetPageSize(p).Height * _zoom;
            // The overlap of the page's span with the viewport. A viewport from 0 to 600 and a
            // page from 12 to 804 give 588; zero or less means the page is out of view.
            double seen = Math.Min(bottom, y + h) - Math.Max(top, y);
            y += h + Gap;
            if (seen <= 0)
            {
                // Pages out of view give their bitmaps back, so memory follows the view, not the file.
                (slot.Image.Source as IDisposable)?.Dispose();
                slot.Image.Source = null;
                // Zero on both lets the page render again when it comes back, and marks any render
                // still in flight as stale.
                slot.RenderedScale = slot.RenderingScale = 0;
                continue;
            }
            // The page showing the most is the current one.
            if (seen > best) { best = seen; _current = p; }
            // Skipped when the bitmap is already at this scale or a render for it is in flight. A
            // render in flight at another scale is overtaken, because this call changes
            // RenderingScale.
            if (slot.RenderedScale != scale && slot.RenderingScale != scale) _ = RenderAsync(slot, p, scale);
            // The flag is set before the await, so scrolling during the fetch does not start a
            // second load.
            if (!slot.LinksLoaded) { slot.LinksLoaded = true; _ = LoadLinksAsync(slot, p); }
        }
        PageBox.Text = (_current + 1).ToString(CultureInfo.InvariantCulture);
    }

    private async Task RenderAsync(PageSlot slot, int page, double scale)
    {
        var doc = _doc!;
        // Noted before awaiting: a newer RenderAsync call, or UpdateVisiblePages clearing the
        // slot, changes this value and so marks this result as stale.
        slot.RenderingScale = scale;
        var bmp = await doc.RenderPageAsync(page, scale);
        // A newer zoom, a page that left the view or another document makes this result stale.
        if (doc != _doc || slot.RenderingScale != scale)
        {
            bmp?.Dispose();
            return;
        }
        // The old bitmap is disposed only after the new one is shown, so the Image never holds a
        // disposed bitmap.
        var old = slot.Image.Source as IDisposable;
        slot.Image.Source = bmp;
        old?.Dispose();
        slot.RenderedScale = scale;
        // Zero means no render is in flight.
        slot.RenderingScale = 0;
    }

    // ---------- Links ----------

    private async Task LoadLinksAsync(PageSlot slot, int page)
    {
        var doc = _doc!;
        var links = await doc.GetPageLinksAsync(page);
        // If the document changed, this slot belongs to the old one and gets nothing.
        if (doc != _doc) return;
        foreach (var link in links)
        {
            var area = new Border
            {
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Width = link.RectPts.Width,
                Height = link.RectPts.Height,
            };
            ToolTip.SetTip(area, link.Kind == LinkKind.Uri ? link.Uri : $"Page {link.TargetPage + 1}");
            // The link rectangles are used as top-left positions and sizes on the point-sized
            // overlay, so they follow the page at any zoom.
            Canvas.SetLeft(area, link.RectPts.X);
            Canvas.SetTop(area, link.RectPts.Y);
            area.PointerPressed += (_, e) =>
            {
                // The press is marked handled once the link has taken it.
                e.Handled = true;
                if (link.Kind == LinkKind.PageDest) ScrollToPage(link.TargetPage, link.TargetYUpPts);
                else _ = LaunchAsync(link.Uri);
            };
            slot.Overlay.Children.Add(area);
        }
    }

    private async Task LaunchAsync(string? uri)
    {
        // A null URI, or a view with no top level, does nothing.
        if (uri != null && TopLevel.GetTopLevel(this) is { } top)
            await top.Launcher.LaunchUriAsync(new Uri(uri));
    }

    // ---------- Search ----------

    private async Task SearchAsync()
    {
        _searchCts?.Cancel();
        _matches.Clear();
        _matchIndex = -1;
        ClearHighlights();
        // The document is captured so every chunk searches the same one, even if another opens
        // meanwhile.
        var doc = _doc;
        string query = SearchBox.Text ?? "";
        // SearchAsync never advances on an empty query, so an empty box only clears the matches.
        if (doc == null || query.Length == 0)
        {
            MatchText.Text = "";
            return;
        }
        // Kept in the field so the next search or CloseDocument can cancel it.
        var cts = _searchCts = new CancellationTokenSource();
        bool caseSensitive = CaseBox.IsChecked == true;
        MatchText.Text = "Searching…";
        try
        {
            // start runs 0, 16, 32 and so on until it reaches the page count.
            for (int start = 0; start < doc.PageCount; start += SearchChunk)
            {
                var found = await doc.SearchAsync(query, start, SearchChunk, caseSensitive, cts.Token);
                // A chunk that finished just before the cancel must not land in the new search.
                cts.Token.ThrowIfCancellationRequested();
                _matches.AddRange(found);
                // The first match is shown as soon as a chunk finds it, while later chunks are
                // still searching; the final count is written only when all chunks are done.
                if (_matchIndex < 0 && _matches.Count > 0) await GoToMatchAsync(0);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled search leaves MatchText to the newer search or to CloseDocument.
            return;
        }
        ShowMatchCount();
    }

    private void ShowMatchCount() =>
        MatchText.Text = _matches.Count == 0 ? "No matches" : $"{_matchIndex + 1} of {_matches.Count}";

    private async Task GoToMatchAsync(int index)
    {
        if (_matches.Count == 0) return;
        // Previous and next wrap around the ends.
        _matchIndex = (index + _matches.Count) % _matches.Count;
        ShowMatchCount();
        var match = _matches[_matchIndex];
        var doc = _doc!;
        // The index and length of a match count characters of the page text, and Boxes holds one
        // rectangle per character at the same index.
        var text = await doc.GetPageTextAsync(match.Page);
        // Stops if the document changed during the await, or if no slot exists for the match's
        // page.
        if (doc != _doc || _slots.Count <= match.Page) return;
        // Old marks are cleared only after the await, so they stay until the new ones are ready.
        ClearHighlights();
        var brush = this.FindResource("AccentBrush") as IBrush;
        double firstTop = double.NaN;
        for (int i = match.Index; i < match.Index + match.Length && i < text.Boxes.Length; i++)
        {
            var box = text.Boxes[i];
            // A character whose box is default gets no mark and does not set the scroll line.
            if (box == default) continue;
            // Box Y counts down from the page top in points, the same frame as the overlay.
            if (double.IsNaN(firstTop)) firstTop = box.Y;
            var mark = new Border
            {
                Background = brush, Opacity = 0.4, IsHitTestVisible = false,
                Width = box.Width, Height = box.Height,
            };
            Canvas.SetLeft(mark, box.X);
            Canvas.SetTop(mark, box.Y);
            _slots[match.Page].Overlay.Children.Add(mark);
            _highlights.Add(mark);
        }
        // The match's line goes near the top, with a little of the page above it.
        double pageHeight = doc.GetPageSize(match.Page).Height;
        // This turns the line into a bottom-up y: height − firstTop + 36. ScrollToPage then puts
        // max(0, firstTop − 36) points below the page top at the top of the view.
        ScrollToPage(match.Page, double.IsNaN(firstTop) ? double.NaN : pageHeight - firstTop + 36);
    }

    private void ClearHighlights()
    {
        // Each mark is removed from whichever canvas holds it.
        foreach (var mark in _highlights) (mark.Parent as Canvas)?.Children.Remove(mark);
        _highlights.Clear();
    }

    // ---------- Signatures and updates ----------

    private void ShowSignatures(PdfSignature[] signatures)
    {
        // Unsigned documents hide the banner, so a banner from the previous document does not
        // stay.
        SignatureBanner.IsVisible = signatures.Length > 0;
        if (signatures.Length == 0) return;
        // The overall status picks one of three background colors: one for Valid, one for Warning,
        // and one for everything else.
        var overall = PdfSignatureValidator.Overall(signatures);
        SignatureBanner.Background = new SolidColorBrush(Color.Parse(
            overall == SignatureStatus.Valid ? "#DDF2E3" : overall == SignatureStatus.Warning ? "#FFF1CC" : "#FBDADA"));
        // A summary line comes first, then one line per signature.
        SignatureText.Text = $"Signatures: {overall}" + string.Concat(signatures.Select(s =>
            $"\n{s.SignerName} (issued by {s.IssuerName}) · Reason: {s.Reason} · Signed: {s.SignedTimeLocal:g} · {s.StatusSummary}"));
    }

    private async Task CheckForUpdatesAsync()
    {
        // The bar appears at once with a progress text, and the Download button stays hidden until
        // there is a result.
        UpdateBar.IsVisible = true;
        DownloadButton.IsVisible = false;
        UpdateText.Text = "Checking for updates…";
        var result = await new UpdateServiceCross().CheckAsync(App.UpdateFeed);
        // A download URL is kept only when an update is available.
        _downloadUrl = result.UpdateAvailable ? result.DownloadUrl : null;
        DownloadButton.IsVisible = _downloadUrl != null;
        // An error wins over both the update and the up-to-date text.
        UpdateText.Text =
            result.Error != null ? $"Update check failed: {result.Error}" :
            result.UpdateAvailable ? $"Version {result.NewVersion} is available (you have {result.CurrentVersion}).\n{result.Notes}" :
            $"You have the latest version ({result.CurrentVersion}).";
    }
}
