/*
 * Code-behind control whose constructor populates it by loading its paired XAML markup through
 * Avalonia.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorraNex.Desktop.Views;

public partial class LegalAcceptanceView : UserControl
{
    public LegalAcceptanceView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
