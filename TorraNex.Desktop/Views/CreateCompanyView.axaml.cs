/*
 * Code-behind whose only work is loading the view's XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorraNex.Desktop.Views;

public partial class CreateCompanyView : UserControl
{
    public CreateCompanyView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
