using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorraNex.Desktop.Views;

public partial class CatalogItemsView : UserControl
{
    /// <summary>
    /// Builds one catalog row's action dropdown; the returned shell is the cell's root control.
    /// </summary>
    private Control BuildItemActionsCell()
    {
        var shell = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        shell.Classes.Add("inputShell");
        shell.Classes.Add("catalogItemsActionShell");
        // The whole cell hides when the page disallows item actions.
        shell.Bind(IsVisibleProperty, RootBinding("CanManageItems"));

        var host = new Grid();
        shell.Child = host;

        var toggle = new Button
        {
            Name = "ItemActionToggle",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        host.Children.Add(toggle);

        // The cell gets its own name scope so every row can register "ItemActionToggle" without
        // clashing with other rows or the view.
        var scope = new NameScope();
        scope.Register("ItemActionToggle", toggle);
        NameScope.SetNameScope(shell, scope);

        toggle.Classes.Add("workspaceFieldDropdown");
        toggle.Classes.Add("catalogItemsActionDropdown");
        // Bound to the row's data context, not the root, so each row toggles its own menu.
        toggle.Bind(Button.CommandProperty, new Binding("ToggleActionsCommand"));

        var toggleContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        toggle.Content = toggleContent;

        var label = new TextBlock();
        toggleContent.Children.Add(label);
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, RootBinding("ItemActionsLabel"));
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.HorizontalAlignment = HorizontalAlignment.Left;

        var glyph = new Path();
        toggleContent.Children.Add(glyph);
        Grid.SetColumn(glyph, 1);
        glyph.Classes.Add("workspaceFieldDropdownGlyph");
        glyph.Bind(Layoutable.WidthProperty, glyph.GetResourceObservable("AppIconSizeFieldChevron"));
        glyph.Bind(Layoutable.HeightProperty, glyph.GetResourceObservable("AppIconSizeFieldChevronHeight"));
        glyph.Stretch = Stretch.Uniform;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.Bind(Path.DataProperty, glyph.GetResourceObservable("AppComboBoxDropGlyph"));

        var popup = new Popup();
        host.Children.Add(popup);
        popup.Bind(Popup.PlacementTargetProperty, new Binding { Source = toggle });
        popup.Placement = PlacementMode.BottomEdgeAlignedLeft;
        // TwoWay lets light dismiss write false back, keeping the row's open flag in step when the
        // user clicks away.
        popup.Bind(Popup.IsOpenProperty, new Binding("IsActionMenuOpen") { Mode = BindingMode.TwoWay });
        popup.IsLightDismissEnabled = true;
        popup.VerticalOffset = 4d;

        var panel = new Border();
        popup.Child = panel;
        panel.Classes.Add("membersRoleDropdownPanel");
        // Width and MinWidth both follow the toggle's measured bounds so the menu stays exactly as
        // wide as the toggle.
        panel.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width") { Source = toggle });
        panel.Bind(Layoutable.MinWidthProperty, new Binding("Bounds.Width") { Source = toggle });
        panel.MaxHeight = 280d;

        var menu = new StackPanel();
        panel.Child = menu;
        menu.Spacing = 0d;

        var editItem = new Button();
        menu.Children.Add(editItem);
        editItem.Classes.Add("catalogItemActionMenuItem");
        editItem.Bind(ContentControl.ContentProperty, RootBinding("EditItemLabel"));
        editItem.Bind(Button.CommandProperty, RootBinding("EditItemCommand"));
        // An empty binding passes the row's own data context, so the root command knows which item
        // to act on.
        editItem.Bind(Button.CommandParameterProperty, new Binding());

        var deleteItem = new Button();
        menu.Children.Add(deleteItem);
        deleteItem.Classes.Add("catalogItemActionMenuItem");
        deleteItem.Bind(ContentControl.ContentProperty, RootBinding("DeleteItemLabel"));
        deleteItem.Bind(Button.CommandProperty, RootBinding("DeleteItemCommand"));
        deleteItem.Bind(Button.CommandParameterProperty, new Binding());

        return shell;
    }

    /// <summary>
    /// Resolves against the view's own name scope, because each cell shell registers a private
    /// scope where "CatItemsRoot" would not be found; the path reaches into the root's DataContext,
    /// not the row's.
    /// </summary>
    private Binding RootBinding(string path) => new Binding($"DataContext.{path}")
    {
        ElementName = "CatItemsRoot",
        NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
    };
}
