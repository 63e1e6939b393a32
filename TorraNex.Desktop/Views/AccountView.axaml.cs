/*
 * Avalonia user control whose constructor loads its XAML markup into itself.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorraNex.Desktop.Views;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
