/*
 * Opens a PDF from an in-memory copy of a file with pdfium and serves page sizes, rendered
 * bitmaps, text with per-character boxes, search, outline, links and signatures as tasks. All
 * pdfium calls are queued as closures onto one shared background thread through Run, which
 * completes a TaskCompletionSource with the result or the exception. OpenAsync must finish before
 * other members are used: it reads the file on the thread pool, opens the document on the worker,
 * then sizes the per-page cache arrays from PageCount. Page sizes stay at a 612 by 792 point
 * default until FetchSize has run for that page, and text, links, bookmarks and signatures are
 * built once and then cached. Dispose marks the engine and queues the close behind jobs already
 * waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PdfCentral.Cross;

/// <summary>
/// Holds a page's extracted text; Boxes lines up with Text by index, so a search hit's Index and
/// Length also select its boxes.
/// </summary>
public sealed class PageText
{
    public string Text = "";
    /// <summary>
    /// Entries stay default for characters whose box is near zero in both directions or that lie
    /// past pdfium's character count.
    /// </summary>
    public Rect[] Boxes = System.Array.Empty<Rect>();  // PDF points, top-left origin, per char
}

/// <summary>
/// A node in the document outline (table of contents).
/// </summary>
public sealed class BookmarkNode
{
    public string Title { get; set; } = "Untitled";
    /// <summary>
    /// Stays -1 when the outline entry has no destination and no in-document go-to action.
    /// </summary>
    public int PageIndex { get; set; } = -1;
    /// <summary>
    /// Set only when the destination gives a y; it is pdfium's page y, counted up from the bottom
    /// edge, unlike the top-left boxes elsewhere.
    /// </summary>
    public double YUpPts { get; set; } = double.NaN;
    public List<BookmarkNode> Children { get; } = new();
}

public enum LinkKind { PageDest, Uri }

/// <summary>One hit of <see cref="PdfEngine.SearchAsync"/>: a run of chars in a page's text.</summary>
public readonly record struct SearchMatch(int Page, int Index, int Length);

/// <summary>
/// RectPts is in top-left page points; Uri is set only for Uri links, TargetPage and TargetYUpPts
/// only for PageDest links.
/// </summary>
public sealed class PageLink
{
    public Rect RectPts;
    public LinkKind Kind;
    public string Uri;
    public int TargetPage = -1;
    public double TargetYUpPts = double.NaN;
}

public sealed class PdfEngine : IDisposable
{
    // pdfium is NOT thread-safe: one global init, then every call goes through
    // a single background worker thread, which makes every operation (render,
    // text, search, bookmarks, links, signatures) non-blocking for the UI.
    private static readonly object InitGate = new();
    /// <summary>
    /// Guarded by InitGate so FPDF_InitLibrary runs once per process, however many documents are
    /// opened.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Shared by every engine; BlockingCollection defaults to a FIFO queue, so jobs run in the
    /// order they were added.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();
    private static readonly Thread Worker = new(() =>
    {
        foreach (var job in Work.GetConsumingEnumerable())
        {
            // Jobs from Run already move their exceptions into the task; this catch keeps the loop
            // alive for jobs added directly, such as the close job in Dispose.
            try { job(); } catch { /* surfaced to the awaiting caller by Task */ }
        }
    })
    { IsBackground = true, Name = "PdfiumWorker" };

    private static Task<T> Run<T>(Func<T> fn)
    {
        // Continuations run asynchronously so awaiting code is not resumed on the worker thread,
        // where it would hold up the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Work.Add(() =>
        {
            try { tcs.TrySetResult(fn()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    static PdfEngine()
    {
        // Started once when the type is first used, before any job can be queued.
        Worker.Start();
    }

    private static void EnsureInit()
    {
        lock (InitGate)
        {
            if (_initialized) return;
            Pdfium.FPDF_InitLibrary();
            _initialized = true;
        }
    }

    private byte[] _bytes;                 // kept alive until close
    private GCHandle _pin;
    private IntPtr _doc;
    private string _password;
    private volatile bool _disposed;
    /// <summary>
    /// Page width and height in PDF points, valid only where _known is true.
    /// </summary>
    private double[] _w, _h;
    private bool[] _known;
    private PageText[] _texts;
    private PageLink[][] _links;
    private BookmarkNode[] _bookmarks;
    private PdfSignature[] _signatures;
    /// <summary>
    /// Set only when loading fails, and used in the error message from OpenAsync.
    /// </summary>
    private uint _lastErr;

    public int PageCount { get; private set; }
    public string FilePath { get; private set; }
    public string FileName => Path.GetFileName(FilePath ?? "");

    public static async Task<PdfEngine> OpenAsync(string path, string password = null)
    {
        // Reading happens on the thread pool so a large file does not block the caller.
        var bytes = await Task.Run(() => File.ReadAllBytes(path));
        var e = new PdfEngine { _bytes = bytes, FilePath = path, _password = password };
        // Run needs a result type, so the void open returns a dummy null.
        await Run(() => { e.OpenCore(); return (object)null; });
        if (e._doc == IntPtr.Zero)
            throw new InvalidOperationException($"Could not open PDF (pdfium error {e._lastErr}).");
        // The caches are sized here, after PageCount is known; no other member allocates them.
        e._w = new double[e.PageCount];
        e._h = new double[e.PageCount];
        e._known = new bool[e.PageCount];
        e._texts = new PageText[e.PageCount];
        e._links = new PageLink[e.PageCount][];
        return e;
    }

    private void OpenCore()
    {
        EnsureInit();
        // The byte array stays pinned for the document's whole lifetime because PDFium reads from
        // this memory lazily; it is freed in the Dispose job after the document is closed, or at
        // once when the open fails, since no engine is handed out then.
        _pin = GCHandle.Alloc(_bytes, GCHandleType.Pinned);
        _doc = Pdfium.FPDF_LoadMemDocument(_pin.AddrOfPinnedObject(), _bytes.Length, _password);
        if (_doc == IntPtr.Zero) { _lastErr = Pdfium.FPDF_GetLastError(); _pin.Free(); return; }
        PageCount = Pdfium.FPDF_GetPageCount(_doc);
    }

    public Task EnsureSizeAsync(int page) => Run(() => { FetchSize(page); return (object)null; });

    public Task PrefetchAllSizesAsync() => Run(() =>
    {
        // do the WHOLE doc in one queue op so the layout is complete after a
        // single round-trip.
        for (int p = 0; p < PageCount && !_disposed; p++) FetchSize(p);
        return (object)null;
    });

    private void FetchSize(int page)
    {
        // Returns at once for known pages, so callers can call it before every use of _w or _h.
        if (_disposed || page < 0 || page >= PageCount || _known[page]) return;
        IntPtr pg = Pdfium.FPDF_LoadPage(_doc, page);
        if (pg != IntPtr.Zero)
        {
            // Clamping to 1 keeps a zero-sized page from giving a zero-pixel bitmap or an empty
            // layout slot.
            _w[page] = Math.Max(1, Pdfium.FPDF_GetPageWidth(pg));
            _h[page] = Math.Max(1, Pdfium.FPDF_GetPageHeight(pg));
            Pdfium.FPDF_ClosePage(pg);
        }
        else { _w[page] = 612; _h[page] = 792; }
        // Set even when the page failed to load, so the Letter fallback is kept and the load is
        // not retried.
        _known[page] = true;
    }

    /// <summary>
    /// Reads the cache from the caller's thread without queueing, so it answers at once with the
    /// default until a size fetch has run.
    /// </summary>
    public Size GetPageSize(int page)
    {
        if (page < 0 || page >= PageCount) return new Size(612, 792);
        return _known[page] ? new Size(_w[page], _h[page]) : new Size(612, 792);
    }

    public bool IsSizeKnown(int page) { return page >= 0 && page < PageCount && _known[page]; }

    // ---------- Render ----------
    public Task<Bitmap> RenderPageAsync(int page, double pixelScale)
    {
        return Run<Bitmap>(() =>
        {
            if (_disposed || page < 0 || page >= PageCount) return null;
            FetchSize(page);
            // A 612 by 792 point page at scale 2 gives 1224 by 1584 pixels, about 1.9 million,
            // well under the cap.
            int w = Math.Max(1, (int)Math.Round(_w[page] * pixelScale));
            int h = Math.Max(1, (int)Math.Round(_h[page] * pixelScale));
            const long max = 24_000_000;
            if ((long)w * h > max)
            {
                // Both sides shrink by the square root of the excess to keep the aspect ratio:
                // 6000 by 8000 (48 million) gives f of about 0.707, so 4242 by 5656, 23,992,752
                // pixels, at or under the cap since the casts truncate.
                double f = Math.Sqrt((double)max / ((long)w * h));
                w = Math.Max(1, (int)(w * f));
                h = Math.Max(1, (int)(h * f));
            }
            int stride = w * 4;
            var buf = new byte[stride * h];
            // Pinned so pdfium can draw straight into the managed buffer while the bitmap handle
            // exists.
            var pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                IntPtr bmp = Pdfium.FPDFBitmap_CreateEx(w, h, Pdfium.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), stride);
                if (bmp == IntPtr.Zero) return null;
                // The page is drawn over white, which matches the opaque alpha format given to the
                // Avalonia bitmap.
                Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                IntPtr pg = Pdfium.FPDF_LoadPage(_doc, page);
                if (pg != IntPtr.Zero)
                {
                    // FPDF_ANNOT asks pdfium to draw annotations along with page content.
                    Pdfium.FPDF_RenderPageBitmap(bmp, pg, 0, 0, w, h, 0, Pdfium.FPDF_ANNOT);
                    Pdfium.FPDF_ClosePage(pg);
                }
                Pdfium.FPDFBitmap_Destroy(bmp);
                // A page that fails to load still yields a plain white bitmap at the computed
                // size.
                return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Opaque, pin.AddrOfPinnedObject(),
                    new PixelSize(w, h), new Vector(96, 96), stride);
            }
            finally { pin.Free(); }
        });
    }

    // ---------- Text ----------
    public Task<PageText> GetPageTextAsync(int page)
    {
        return Run(() => GetPageTextCore(page));
    }

    /// <summary>
    /// Runs only on the worker, called by GetPageTextAsync and by SearchAsync for each page it
    /// scans.
    /// </summary>
    private PageText GetPageTextCore(int page)
    {
        if (_disposed || page < 0 || page >= PageCount) return new PageText();
        if (_texts[page] != null) return _texts[page];
        FetchSize(page);
        var r = new PageText();
        IntPtr pg = Pdfium.FPDF_LoadPage(_doc, page);
        if (pg != IntPtr.Zero)
        {
            IntPtr tp = Pdfium.FPDFText_LoadPage(pg);
            if (tp != IntPtr.Zero)
            {
                int count = Pdfium.FPDFText_CountChars(tp);
                if (count > 0)
                {
                    r.Text = Pdfium.GetPageText(tp, 0, count);
                    double ph = _h[page];
                    // Sized from the string, which may differ from pdfium's character count; n
                    // walks only indexes both sides have.
                    var boxes = new Rect[r.Text.Length];
                    int n = Math.Min(count, boxes.Length);
                    for (int i = 0; i < n; i++)
                    {
                        Pdfium.FPDFText_GetCharBox(tp, i, out double left, out double right,
                            out double bottom, out double top);
                        double x = Math.Min(left, right), w = Math.Max(left, right) - x;
                        // Flips to a top-left origin: on a 792-point page a character with top 700
                        // and bottom 688 gets y 92 and height 12.
                        double y = ph - Math.Max(top, bottom), hh = Math.Max(top, bottom) - Math.Min(top, bottom);
                        boxes[i] = (w < 0.01 && hh < 0.01) ? default : new Rect(x, y, w, hh);
                    }
                    for (int i = n; i < boxes.Length; i++) boxes[i] = default;
                    r.Boxes = boxes;
                }
                Pdfium.FPDFText_ClosePage(tp);
            }
            Pdfium.FPDF_ClosePage(pg);
        }
        // Cached even when the page or its text failed to load, so an empty result is not retried.
        _texts[page] = r;
        return r;
    }

    public Task<List<SearchMatch>> SearchAsync(string query, int startPage, int count, bool caseSensitive, CancellationToken ct)
    {
        return Run(() =>
        {
            var list = new List<SearchMatch>();
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Scans startPage through startPage+count-1, clamped to the page count; a negative
            // page yields empty text.
            int end = Math.Min(PageCount, startPage + count);
            for (int p = startPage; p < end && !_disposed; p++)
            {
                // Checked once per page, so the token ends the task as cancelled between pages,
                // not inside one page.
                ct.ThrowIfCancellationRequested();
                var t = GetPageTextCore(p).Text;
                int from = 0;
                // Matches do not overlap, since the next search starts after the hit: "aa" in
                // "aaaa" gives indexes 0 and 2.
                while (from <= t.Length - query.Length)
                {
                    int hit = t.IndexOf(query, from, cmp);
                    if (hit < 0) break;
                    list.Add(new SearchMatch(p, hit, query.Length));
                    from = hit + query.Length;
                }
            }
            return list;
        });
    }

    // ---------- Bookmarks (lazy, cached) ----------
    public Task<BookmarkNode[]> GetBookmarksAsync()
    {
        return Run(() =>
        {
            // Built once; later calls return the same array.
            if (_bookmarks != null) return _bookmarks;
            var roots = new List<BookmarkNode>();
            int total = 0;
            // If the walk throws, the nodes gathered so far are kept and cached as the whole
            // outline.
            try { Walk(IntPtr.Zero, roots, 0, ref total); } catch { /* malformed outline */ }
            _bookmarks = roots.ToArray();
            return _bookmarks;
        });
    }

    private void Walk(IntPtr parent, List<BookmarkNode> into, int depth, ref int total)
    {
        // The depth limit of 48 and the 8000-node total shared through ref bound the walk for
        // deep, looping or huge outlines.
        if (depth > 48) return;
        IntPtr bm = Pdfium.FPDFBookmark_GetFirstChild(_doc, parent);
        while (bm != IntPtr.Zero && total < 8000)
        {
            total++;
            var node = new BookmarkNode { Title = Pdfium.GetBookmarkTitle(bm) };
            if (node.Title.Length == 0) node.Title = "(untitled)";
            IntPtr dest = Pdfium.FPDFBookmark_GetDest(_doc, bm);
            if (dest == IntPtr.Zero)
            {
                IntPtr action = Pdfium.FPDFBookmark_GetAction(bm);
                // An in-document go-to action's destination is followed. Other action types keep
                // PageIndex at -1.
                if (action != IntPtr.Zero && Pdfium.FPDFAction_GetType(action) == Pdfium.PDFACTION_GOTO)
                    dest = Pdfium.FPDFAction_GetDest(_doc, action);
            }
            if (dest != IntPtr.Zero)
            {
                node.PageIndex = Pdfium.FPDFDest_GetDestPageIndex(_doc, dest);
                // The y is kept only when pdfium both succeeds and reports that the destination
                // has a y.
                if (Pdfium.FPDFDest_GetLocationInPage(dest, out int _, out int has, out int _, out float _, out float y, out float _) != 0 && has != 0)
                    node.YUpPts = y;
            }
            // Children are filled in before the node is added, so each parent comes after its
            // whole subtree is read.
            Walk(bm, node.Children, depth + 1, ref total);
            into.Add(node);
            bm = Pdfium.FPDFBookmark_GetNextSibling(_doc, bm);
        }
    }

    // ---------- Links (lazy per-page, cached) ----------
    public Task<PageLink[]> GetPageLinksAsync(int page)
    {
        return Run(() =>
        {
            if (_disposed || page < 0 || page >= PageCount) return Array.Empty<PageLink>();
            if (_links[page] != null) return _links[page];
            FetchSize(page);
            var list = new List<PageLink>();
            IntPtr pg = Pdfium.FPDF_LoadPage(_doc, page);
            if (pg != IntPtr.Zero)
            {
                double ph = _h[page];
                int start = 0;
                // Enumeration advances start itself and stops after 512 kept links or when no link
                // is left.
                while (list.Count < 512 && Pdfium.FPDFLink_Enumerate(pg, ref start, out IntPtr link) != 0 && link != IntPtr.Zero)
                {
                    if (Pdfium.FPDFLink_GetAnnotRect(link, out Pdfium.FS_RECTF r) == 0) continue;
                    double xn = Math.Min(r.left, r.right), xx = Math.Max(r.left, r.right);
                    double yT = Math.Max(r.top, r.bottom), yB = Math.Min(r.top, r.bottom);
                    // Links under half a point wide or tall are skipped as unclickable.
                    if (xx - xn < 0.5 || yT - yB < 0.5) continue;
                    // Converted to a top-left origin in the same way as character boxes.
                    var pl = new PageLink { RectPts = new Rect(xn, ph - yT, xx - xn, yT - yB) };
                    IntPtr dest = Pdfium.FPDFLink_GetDest(_doc, link);
                    string uri = null;
                    if (dest == IntPtr.Zero)
                    {
                        IntPtr action = Pdfium.FPDFLink_GetAction(link);
                        if (action != IntPtr.Zero)
                        {
                            uint t = Pdfium.FPDFAction_GetType(action);
                            if (t == Pdfium.PDFACTION_GOTO) dest = Pdfium.FPDFAction_GetDest(_doc, action);
                            else if (t == Pdfium.PDFACTION_URI) uri = Pdfium.GetUriPath(_doc, action);
                        }
                    }
                    if (dest != IntPtr.Zero)
                    {
                        pl.Kind = LinkKind.PageDest;
                        pl.TargetPage = Pdfium.FPDFDest_GetDestPageIndex(_doc, dest);
                        if (Pdfium.FPDFDest_GetLocationInPage(dest, out int _, out int has, out int _, out float _, out float y, out float _) != 0 && has != 0)
                            pl.TargetYUpPts = y;
                        // A destination that resolves to no page is dropped.
                        if (pl.TargetPage >= 0) list.Add(pl);
                    }
                    else if (!string.IsNullOrWhiteSpace(uri))
                    {
                        // Links with neither a page destination nor a non-blank URI are never
                        // added.
                        pl.Kind = LinkKind.Uri; pl.Uri = uri.Trim();
                        list.Add(pl);
                    }
                }
                Pdfium.FPDF_ClosePage(pg);
            }
            // Stored and returned in one step, so later calls for this page skip pdfium.
            return _links[page] = list.ToArray();
        });
    }

    public Task<PdfSignature[]> GetSignaturesAsync()
    {
        return Run(() =>
        {
            if (_signatures != null) return _signatures;
            var list = new List<PdfSignature>();
            try
            {
                if (_doc != IntPtr.Zero)
                {
                    // Each signature is checked against the whole file's bytes together with its
                    // index in the document.
                    int n = Pdfium.FPDF_GetSignatureCount(_doc);
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr sig = Pdfium.FPDF_GetSignatureObject(_doc, i);
                        if (sig != IntPtr.Zero)
                            list.Add(PdfSignatureValidator.Validate(sig, _bytes, i));
                    }
                }
            }
            catch { /* never fail because signatures exist */ }
            // Cached even if validation threw part way, so the signatures gathered before the
            // failure become the final result.
            return _signatures = list.ToArray();
        });
    }

    /// <summary>
    /// Returns at once; the native close runs later on the worker.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Volatile so jobs already queued on the worker see the flag and return early instead of
        // calling pdfium.
        _disposed = true;
        // enqueue closing onto the worker so it happens after pending jobs
        Work.Add(() =>
        {
            // Because the queue runs in order, every job queued before Dispose finishes before the
            // document is closed and the bytes unpinned.
            if (_doc != IntPtr.Zero) { Pdfium.FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
            if (_pin.IsAllocated) _pin.Free();
        });
    }
}
