/*
 * Avalonia user control whose constructor loads its visual content from the matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorraNex.Desktop.Views;

public partial class MainShellView : UserControl
{
    public MainShellView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
