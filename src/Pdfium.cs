/*
 * Declares PDFium's native entry points for .NET and wraps the calls that return strings or arrays
 * in helpers that allocate managed buffers. Callers initialise the library once with
 * FPDF_InitLibrary, load a document from memory, and then take pages, text pages, bitmaps,
 * bookmarks, links and signature objects from the handles it returns, closing each with its
 * matching close or destroy call. Every handle is a raw IntPtr with no ownership tracking, so a
 * handle must not be used after the call that releases it. The variable-length getters use a
 * two-call pattern: first ask for the size with an empty buffer, then fill an array of that size.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PdfCentral.Cross;

/// <summary>
/// PDFium P/Invoke bindings — no per-platform rebuild required.
///
/// The native library must reside alongside the executable:
///   Windows : pdfium.dll
///   Linux   : libpdfium.so
///   macOS   : libpdfium.dylib
///   Android : libpdfium.so  (placed in assets/ or jniLibs/)
/// </summary>
internal static class Pdfium
{
    /// <summary>
    /// Only the bare name is given; the .NET loader adds each platform's prefix and extension when
    /// it probes, so one set of bindings resolves pdfium.dll, libpdfium.so and libpdfium.dylib.
    /// </summary>
    private const string Lib = "pdfium";

    // ---------------------------------------------------------------
    // Constants
    // ---------------------------------------------------------------
    public const int FPDF_ANNOT             = 0x01;
    /// <summary>
    /// The render flags are bits that are combined with | into the flags argument of
    /// FPDF_RenderPageBitmap; they pass straight to the native side, so their values must match
    /// PDFium's headers.
    /// </summary>
    public const int FPDF_LCD_TEXT          = 0x02;
    /// <summary>
    /// This format code for FPDFBitmap_CreateEx means four bytes per pixel, so a caller-supplied
    /// buffer needs a stride of at least width × 4; a 400-pixel-wide bitmap needs 1600 bytes per
    /// row.
    /// </summary>
    public const int FPDFBitmap_BGRA        = 4;
    /// <summary>
    /// With this flag, PDFium swaps the red and blue bytes while rendering, so a BGRA bitmap comes
    /// out in RGBA order.
    /// </summary>
    public const int FPDF_REVERSE_BYTE_ORDER = 0x10;

    // ---------------------------------------------------------------
    // Structs
    // ---------------------------------------------------------------
    [StructLayout(LayoutKind.Sequential)]
    public struct FS_RECTF
    {
        /// <summary>
        /// The sequential layout and this field order must mirror the native struct, because
        /// FPDFLink_GetAnnotRect writes into it by position. Values are page points with the origin
        /// at the bottom left, so top is normally greater than bottom.
        /// </summary>
        public float left, top, right, bottom;
    }

    /// <summary>
    /// These are the values returned by FPDFAction_GetType. A GOTO action leads to a destination in
    /// this document, read with FPDFAction_GetDest. A URI action leads to a link, read with
    /// GetUriPath.
    /// </summary>
    public const uint PDFACTION_UNSUPPORTED = 0;
    public const uint PDFACTION_GOTO        = 1;
    public const uint PDFACTION_REMOTEGOTO  = 2;
    public const uint PDFACTION_URI         = 3;
    public const uint PDFACTION_LAUNCH      = 4;

    // ---------------------------------------------------------------
    // Library
    // ---------------------------------------------------------------
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_InitLibrary();

    /// <summary>
    /// This is the counterpart of FPDF_InitLibrary; call it only after every document, page, text
    /// page and bitmap handle has been closed.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_DestroyLibrary();

    // ---------------------------------------------------------------
    // Document
    // ---------------------------------------------------------------
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDF_LoadMemDocument(
        IntPtr dataBuf, int size,
        [MarshalAs(UnmanagedType.LPStr)] string password);

    /// <summary>
    /// FPDF_LoadMemDocument reads directly from the memory it is given, so the buffer behind
    /// dataBuf must stay alive and unmoved until this call closes the document.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_GetPageCount(IntPtr document);

    /// <summary>
    /// Explains why the last load failed, for example after FPDF_LoadMemDocument returns
    /// IntPtr.Zero for a wrong password.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDF_GetLastError();

    // ---------------------------------------------------------------
    // Page
    // ---------------------------------------------------------------
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

    /// <summary>
    /// Text pages and link handles taken from a page must be released before the page itself is
    /// closed.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_ClosePage(IntPtr page);

    /// <summary>
    /// Sizes are in points (1/72 inch), so an A4 page is about 595 × 842, and rendering it at 150
    /// dpi takes width × 150 / 72 pixels.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern double FPDF_GetPageWidth(IntPtr page);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern double FPDF_GetPageHeight(IntPtr page);

    // ---------------------------------------------------------------
    // Bitmap & rendering
    // ---------------------------------------------------------------
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBitmap_CreateEx(
        int width, int height, int format,
        IntPtr firstScan, int stride);

    /// <summary>
    /// Pages render over whatever the bitmap already holds, so it is usually filled first; the
    /// colour is 0xAARRGGBB, and 0xFFFFFFFF gives opaque white.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFBitmap_FillRect(
        IntPtr bitmap, int left, int top, int width, int height, uint color);

    /// <summary>
    /// rotate counts quarter turns clockwise from 0 to 3, and flags combines the render constants
    /// above. startX, startY, sizeX and sizeY place the page inside the bitmap in pixels.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDF_RenderPageBitmap(
        IntPtr bitmap, IntPtr page,
        int startX, int startY, int sizeX, int sizeY,
        int rotate, int flags);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    // ---------------------------------------------------------------
    // Text
    // ---------------------------------------------------------------
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFText_LoadPage(IntPtr page);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFText_ClosePage(IntPtr textPage);

    /// <summary>
    /// FPDFText_GetText and FPDFText_GetCharBox take character indices from 0 to this count minus
    /// one.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_CountChars(IntPtr textPage);

    /// <summary>
    /// Gets Unicode text for chars [start, start+count).
    /// First call with result=null to get required buffer size.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFText_GetText(
        IntPtr textPage, int startIndex, int count,
        [Out] ushort[] result);

    /// <summary>
    /// The outputs come in left, right, bottom, top order, unlike FS_RECTF, and are page points
    /// with y growing upward.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FPDFText_GetCharBox(
        IntPtr textPage, int index,
        out double left, out double right,
        out double bottom, out double top);

    // ---------------------------------------------------------------
    // Bookmarks (outline / table of contents)
    // ---------------------------------------------------------------
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);

    /// <summary>
    /// To walk the outline, call GetFirstChild with IntPtr.Zero for the top level, then call
    /// GetNextSibling until it returns IntPtr.Zero, recursing into each node's children.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);

    /// <summary>UTF-16-LE title. First call with buffer=null to get byte length.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFBookmark_GetTitle(
        IntPtr bookmark, [Out] byte[] buffer, uint buflen);

    /// <summary>
    /// A bookmark may carry a destination directly or only an action; when GetDest returns
    /// IntPtr.Zero, the action and its type decide where the bookmark leads.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFBookmark_GetAction(IntPtr bookmark);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFAction_GetType(IntPtr action);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFAction_GetURIPath(
        IntPtr document, IntPtr action, [Out] byte[] buffer, uint buflen);

    /// <summary>
    /// Returns a zero-based page index, or -1 when the destination does not resolve.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);

    /// <summary>
    /// Each has-flag tells whether its value is set. An unset x, y or zoom means the viewer keeps
    /// its current value, not zero.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFDest_GetLocationInPage(
        IntPtr dest, out int hasXVal, out int hasYVal, out int hasZoomVal,
        out float x, out float y, out float zoom);

    // ---------------------------------------------------------------
    // Signatures
    // ---------------------------------------------------------------
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDF_GetSignatureCount(IntPtr doc);

    /// <summary>
    /// Signature objects are taken by index from 0 to FPDF_GetSignatureCount minus one. They belong
    /// to the document and need no close call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDF_GetSignatureObject(IntPtr doc, int index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFSignatureObj_GetContents(IntPtr sig, byte[] buffer, uint length);

    /// <summary>
    /// Here length and the return value count ints, not bytes.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFSignatureObj_GetByteRange(IntPtr sig, int[] buffer, uint length);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFSignatureObj_GetSubFilter(IntPtr sig, byte[] buffer, uint length);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFSignatureObj_GetReason(IntPtr sig, byte[] buffer, uint length);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint FPDFSignatureObj_GetTime(IntPtr sig, byte[] buffer, uint length);

    // ---------------------------------------------------------------
    // Links
    // ---------------------------------------------------------------
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFLink_Enumerate(IntPtr page, ref int startPos, out IntPtr linkAnnot);

    /// <summary>
    /// Links are listed by calling FPDFLink_Enumerate with startPos 0 until it returns 0. It
    /// advances startPos itself, and each linkAnnot it yields is passed here to get its rectangle
    /// in page points.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FPDFLink_GetAnnotRect(IntPtr linkAnnot, out FS_RECTF rect);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFLink_GetDest(IntPtr document, IntPtr linkAnnot);

    /// <summary>
    /// A link has either a destination or an action, so check FPDFLink_GetDest first and fall back
    /// to the action.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FPDFLink_GetAction(IntPtr linkAnnot);

    // ---------------------------------------------------------------
    // Convenience helpers
    // ---------------------------------------------------------------

    public static byte[] GetSignatureContents(IntPtr sig)
    {
        // A null buffer with length 0 only asks for the size; n is the byte count of the raw
        // signature value, padding included.
        uint n = FPDFSignatureObj_GetContents(sig, null!, 0);
        // An unsigned field gives 0, and the empty array makes PdfSignatureValidator.Validate
        // report the signature as unreadable.
        if (n == 0) return [];
        var b = new byte[n];
        FPDFSignatureObj_GetContents(sig, b, n);
        return b;
    }

    public static int[] GetSignatureByteRange(IntPtr sig)
    {
        // Here n counts ints; a well-formed range has an even count, such as 4, read as two
        // start-and-length pairs.
        uint n = FPDFSignatureObj_GetByteRange(sig, null!, 0);
        if (n == 0) return [];
        var r = new int[n];
        FPDFSignatureObj_GetByteRange(sig, r, n);
        return r;
    }

    public static string GetSignatureSubFilter(IntPtr sig)
    {
        uint n = FPDFSignatureObj_GetSubFilter(sig, null!, 0);
        if (n == 0) return "";
        var b = new byte[n];
        FPDFSignatureObj_GetSubFilter(sig, b, n);
        // The ASCII name ends at its first NUL; if there is none, the whole buffer is used.
        int i = Array.IndexOf(b, (byte)0);
        return Encoding.ASCII.GetString(b, 0, i < 0 ? b.Length : i);
    }

    public static string GetSignatureReason(IntPtr sig)
    {
        uint n = FPDFSignatureObj_GetReason(sig, null!, 0);
        // The text comes back as UTF-16LE with a two-byte terminator, so a length of 2 or less
        // means an empty reason.
        if (n <= 2) return "";
        var b = new byte[n];
        FPDFSignatureObj_GetReason(sig, b, n);
        return Encoding.Unicode.GetString(b).TrimEnd('\0');
    }

    public static string GetSignatureTime(IntPtr sig)
    {
        // Gives the ASCII PDF date string that PdfSignatureValidator.ParsePdfDate turns into local
        // time, cut at the first NUL below.
        uint n = FPDFSignatureObj_GetTime(sig, null!, 0);
        if (n == 0) return "";
        var b = new byte[n];
        FPDFSignatureObj_GetTime(sig, b, n);
        int i = Array.IndexOf(b, (byte)0);
        return Encoding.ASCII.GetString(b, 0, i < 0 ? b.Length : i);
    }

    public static string GetBookmarkTitle(IntPtr bookmark)
    {
        uint n = FPDFBookmark_GetTitle(bookmark, null!, 0);
        // The sizing is the same UTF-16LE scheme as for the reason: a 2-byte result is only the
        // terminator, and a five-character title returns 12.
        if (n <= 2) return "";
        var b = new byte[n];
        FPDFBookmark_GetTitle(bookmark, b, n);
        return Encoding.Unicode.GetString(b).TrimEnd('\0');
    }

    public static string? GetUriPath(IntPtr document, IntPtr action)
    {
        uint n = FPDFAction_GetURIPath(document, action, null!, 0);
        // A result of 1 is only the terminator byte, so null marks an action that has no URI.
        if (n <= 1) return null;
        var b = new byte[n];
        FPDFAction_GetURIPath(document, action, b, n);
        int i = Array.IndexOf(b, (byte)0);
        if (i < 0) i = b.Length;
        return Encoding.UTF8.GetString(b, 0, i);
    }

    public static string GetPageText(IntPtr textPage, int start, int count)
    {
        if (count <= 0) return "";
        // One slot more than count leaves room for the terminator written after the text.
        var buf = new ushort[count + 1];
        int n = FPDFText_GetText(textPage, start, count, buf);
        // n includes that terminator, so the loop copies n - 1 units; for count 5, the call
        // returns 6 and five characters are appended. UTF-16 units are copied one for one, so
        // surrogate pairs stay intact.
        if (n <= 0) return "";
        var sb = new StringBuilder(n);
        for (int i = 0; i < n - 1; i++)
            sb.Append((char)buf[i]);
        return sb.ToString();
    }
}
