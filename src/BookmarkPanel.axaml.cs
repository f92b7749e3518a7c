using Avalonia.Controls;

namespace PdfCentral.Cross;

/// <summary>
/// The document outline as a tree; the owner scrolls the pages when a node is picked.
/// </summary>
public partial class BookmarkPanel : UserControl
{
    public event Action<BookmarkNode>? NodePicked;

    public BookmarkPanel()
    {
        InitializeComponent();
        Tree.SelectionChanged += (_, _) =>
        {
            if (Tree.SelectedItem is BookmarkNode node) NodePicked?.Invoke(node);
        };
    }

    public void Show(IReadOnlyList<BookmarkNode> roots)
    {
        Tree.ItemsSource = roots;
        IsVisible = roots.Count > 0;
    }
}
