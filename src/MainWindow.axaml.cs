/*
 * Window whose constructor only loads its XAML.
 */
using Avalonia.Controls;

namespace PdfCentral.Cross;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
