/*
 * Avalonia user control whose constructor loads its XAML markup through AvaloniaXamlLoader,
 * building its visual content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorraNex.Desktop.Views;

public partial class ImportExportView : UserControl
{
    public ImportExportView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
