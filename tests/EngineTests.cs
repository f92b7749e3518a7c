/*
 * Tests PdfEngine directly against the test data files: opening, and errors for files that are not
 * PDFs or do not exist. It also covers rendering at a scale, chunked search with and without case,
 * the nested outline, and page links with their kinds and targets. Each test opens its own engine
 * and disposes it with using.
 */
using System.Runtime.InteropServices;
using Avalonia;
using PdfCentral.Cross;
using static PdfCentral.Cross.Tests.TestApp;

namespace PdfCentral.Cross.Tests;

public class EngineTests
{
    [Fact]
    public async Task Opens_a_pdf_and_refuses_other_files()
    {
        using var doc = await PdfEngine.OpenAsync(Data("sample.pdf"));
        Assert.Equal(3, doc.PageCount);
        Assert.Equal("sample.pdf", doc.FileName);
        // The test host's dll is not a PDF: it fails as InvalidOperationException with pdfium
        // error 3, while a path that does not exist throws FileNotFoundException.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => PdfEngine.OpenAsync(Data("../testhost.dll")));
        Assert.Contains("pdfium error 3", ex.Message);
        await Assert.ThrowsAsync<FileNotFoundException>(() => PdfEngine.OpenAsync(Data("missing.pdf")));
    }

    [AvaloniaFact]
    public async Task Renders_a_page_at_its_size_times_the_scale()
    {
        using var doc = await PdfEngine.OpenAsync(Data("sample.pdf"));
        // Sizes are fetched before GetPageSize reads them.
        await doc.PrefetchAllSizesAsync();
        Assert.Equal(new Size(612, 792), doc.GetPageSize(0));
        using var bmp = await doc.RenderPageAsync(0, 0.5);
        // 612×792 points at scale 0.5 give 306×396 pixels.
        Assert.Equal(new PixelSize(306, 396), bmp.PixelSize);
        // Four bytes per pixel, with a row stride of 306 × 4.
        var pixels = new byte[306 * 396 * 4];
        // The array is pinned so CopyPixels can write to a fixed address, and freed right after.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        bmp.CopyPixels(new PixelRect(bmp.PixelSize), pin.AddrOfPinnedObject(), pixels.Length, 306 * 4);
        pin.Free();
        Assert.Contains(pixels, b => b < 128);   // the text's dark pixels, on a white page
    }

    [Fact]
    public async Task Search_finds_matches_across_pages_with_and_without_case()
    {
        using var doc = await PdfEngine.OpenAsync(Data("sample.pdf"));
        var any = await doc.SearchAsync("hello", 0, 3, false, CancellationToken.None);
        // Without case, page 0, 1 and 2 each hold one match.
        Assert.Equal(new[] { 0, 1, 2 }, any.Select(m => m.Page));
        var exact = Assert.Single(await doc.SearchAsync("hello", 0, 3, true, CancellationToken.None));
        // With case, the only match is on page 1, at character 15, with length 5.
        Assert.Equal(new SearchMatch(1, 15, 5), exact);
        Assert.Equal("hello", (await doc.GetPageTextAsync(1)).Text.Substring(15, 5));
        // A later chunk starts where the caller says, and a cancelled token stops the search.
        Assert.Equal(2, Assert.Single(await doc.SearchAsync("hello", 2, 16, false, CancellationToken.None)).Page);
        await Assert.ThrowsAsync<OperationCanceledException>(() => doc.SearchAsync("hello", 0, 3, false, new CancellationToken(true)));
    }

    [Fact]
    public async Task Outline_comes_back_nested_with_its_pages()
    {
        using var doc = await PdfEngine.OpenAsync(Data("sample.pdf"));
        var roots = await doc.GetBookmarksAsync();
        Assert.Equal(new[] { "Chapter One", "Chapter Two" }, roots.Select(n => n.Title));
        Assert.Equal(new[] { 0, 1 }, roots.Select(n => n.PageIndex));
        var section = Assert.Single(roots[1].Children);
        // The section's target carries a bottom-up y of 500 points.
        Assert.Equal(("Section Three", 2, 500.0), (section.Title, section.PageIndex, section.YUpPts));
        using var signed = await PdfEngine.OpenAsync(Data("signed.pdf"));
        Assert.Empty(await signed.GetBookmarksAsync());
    }

    [Fact]
    public async Task Links_come_back_with_their_kinds_and_targets()
    {
        using var doc = await PdfEngine.OpenAsync(Data("sample.pdf"));
        Assert.Empty(await doc.GetPageLinksAsync(0));
        var links = await doc.GetPageLinksAsync(1);
        Assert.Equal(2, links.Length);
        Assert.Equal((LinkKind.PageDest, 2, 720.0), (links[0].Kind, links[0].TargetPage, links[0].TargetYUpPts));
        // The link rectangle is given as left, top, width and height in points.
        Assert.Equal(new Rect(72, 62, 448, 40), links[0].RectPts);
        Assert.Equal((LinkKind.Uri, "http://127.0.0.1:8099/hello"), (links[1].Kind, links[1].Uri));
    }
}
