using System.Collections.Generic;

namespace PdfCentral.Cross;

/// <summary>
/// A node in the document outline (table of contents).
/// </summary>
public sealed class BookmarkNode
{
    /// <summary>
    /// Untitled is the default used when no title is set.
    /// </summary>
    public string Title { get; set; } = "Untitled";
    public List<BookmarkNode> Children { get; } = new();
}
