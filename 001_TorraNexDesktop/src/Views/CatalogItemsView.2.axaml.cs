using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TorraNex.Desktop.ViewModels;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorraNex.Core.Models;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Layout;
namespace TorraNex.Desktop.Views;
public partial class CatalogItemsView : UserControl
{
    /// <summary>
    /// Shared by both overlays. The 0x99 alpha dims the page behind a modal while leaving it
    /// visible.
    /// </summary>
    private static readonly IBrush OverlayBrush = new ImmutableSolidColorBrush(0x99000000);

    /// <summary>
    /// Builds the view in code instead of loaded markup. Every named element must be registered in
    /// this NameScope before Complete() is called, which is why the scope is passed down to the
    /// builders that name controls.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Name = "CatItemsRoot";
        nameScope.Register("CatItemsRoot", this);
        Classes.Add("workspacePage");

        var root = new Grid();
        Content = root;
        root.Children.Add(BuildPage(nameScope));
        root.Children.Add(BuildEditorOverlay(nameScope));
        root.Children.Add(BuildCategoriesOverlay());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control BuildPage(INameScope nameScope)
    {
        // The horizontal scrollbar is disabled, so content is measured to the viewport width. The
        // grid's own horizontal scrolling then handles overflow.
        var scroller = new ScrollViewer
        {
            Margin = new Thickness(32, 32, 32, 24),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            RowSpacing = 16
        };
        scroller.Content = content;

        var header = new StackPanel { Spacing = 16 };
        Grid.SetRow(header, 0);

        var headerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var intro = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetColumn(intro, 0);
        intro.Children.Add(BuildBadge("BadgeText", false));

        var subtitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 720
        };
        BindTo(subtitle, TextBlock.TextProperty, "Subtitle");
        subtitle.Classes.Add("bodyGrey");
        UseResource(subtitle, TextBlock.FontSizeProperty, "AppFontSizeWorkspaceSubheading");
        intro.Children.Add(subtitle);
        headerRow.Children.Add(intro);

        var categoriesButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(categoriesButton, 1);
        BindTo(categoriesButton, ContentControl.ContentProperty, "CategoriesButtonText");
        BindTo(categoriesButton, Button.CommandProperty, "OpenCategoriesCommand");
        categoriesButton.Classes.Add("secondaryButton");
        // Both edit entry points, this button and the add button, are hidden, not disabled, when
        // CanEdit is false.
        BindTo(categoriesButton, Visual.IsVisibleProperty, "CanEdit");
        headerRow.Children.Add(categoriesButton);

        header.Children.Add(headerRow);
        header.Children.Add(BuildStatusText());
        content.Children.Add(header);

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 22), LastChildFill = true };
        Grid.SetRow(toolbar, 1);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(actions, Dock.Right);

        var searchShell = new Border { Width = 260, VerticalAlignment = VerticalAlignment.Center };
        searchShell.Classes.Add("inputShell");
        var search = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        BindTo(search, TextBox.TextProperty, "SearchText", BindingMode.TwoWay);
        BindTo(search, TextBox.PlaceholderTextProperty, "SearchPlaceholder");
        search.Classes.Add("fieldInput");
        searchShell.Child = search;
        actions.Children.Add(searchShell);

        var addButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindTo(addButton, ContentControl.ContentProperty, "AddButtonText");
        BindTo(addButton, Button.CommandProperty, "AddItemCommand");
        addButton.Classes.Add("primaryButton");
        BindTo(addButton, Visual.IsVisibleProperty, "CanEdit");
        actions.Children.Add(addButton);
        toolbar.Children.Add(actions);

        var count = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindTo(count, TextBlock.TextProperty, "ItemCountText");
        toolbar.Children.Add(count);
        content.Children.Add(toolbar);

        content.Children.Add(BuildItemsGrid(nameScope));
        return scroller;
    }

    private DataGrid BuildItemsGrid(INameScope nameScope)
    {
        // IsReadOnly because editing goes through the modal form, never in cells. Columns are
        // declared by hand, so AutoGenerateColumns stays off.
        var grid = new DataGrid
        {
            Name = "ItemsGrid",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            GridLinesVisibility = DataGridGridLinesVisibility.None
        };
        nameScope.Register("ItemsGrid", grid);
        Grid.SetRow(grid, 2);
        grid.Classes.Add("catalogItemsGrid");
        BindTo(grid, DataGrid.ItemsSourceProperty, "Items");
        BindTo(grid, DataGrid.SelectedItemProperty, "SelectedItem");
        // Wide tables scroll sideways inside the grid. The vertical scrollbar is disabled because
        // the page's outer ScrollViewer handles vertical scrolling.
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
        // The handler is attached here in code because there is no markup event wiring.
        grid.PointerPressed += ItemsGrid_OnPointerPressed;

        // The first three columns share the leftover width equally as 1* each. Unit and consumable
        // keep fixed widths of 120 and 160.
        AddTextColumn(grid, "code", "CodeHeader", "Code", new DataGridLength(1, DataGridLengthUnitType.Star), 80);
        AddTextColumn(grid, "name", "NameHeader", "Name", new DataGridLength(1, DataGridLengthUnitType.Star), 200);
        AddTextColumn(grid, "category", "CategoryHeader", "CategoryName", new DataGridLength(1, DataGridLengthUnitType.Star), 96);
        AddTextColumn(grid, "uom", "UomHeader", "Uom", new DataGridLength(120), 96);
        AddTextColumn(grid, "consumable", "ConsumableHeader", "ConsumableText", new DataGridLength(160), 140);

        // The template column's header is a literal "Action" and is not bound like the text
        // columns' headers.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Tag = "actions",
            Header = "Action",
            Width = new DataGridLength(132),
            MinWidth = 100,
            CanUserResize = true,
            CanUserReorder = false,
            CellTemplate = new FuncDataTemplate<CatalogItemGridRow>((row, _) => CreateItemActionsCell(row))
        });

        return grid;
    }

    private static void AddTextColumn(DataGrid grid, string tag, string headerPath, string valuePath,
        DataGridLength width, double minWidth)
    {
        var column = new DataGridTextColumn
        {
            Tag = tag,
            Binding = new Binding(valuePath),
            Width = width,
            MinWidth = minWidth
        };
        // A column is not part of the visual tree and does not inherit a DataContext. The header
        // therefore binds through the grid as its Source. If "DataContext." were dropped, the
        // header would be resolved against the grid itself and stay empty.
        column.Bind(DataGridColumn.HeaderProperty, new Binding("DataContext." + headerPath) { Source = grid });
        grid.Columns.Add(column);
    }

    private Control BuildEditorOverlay(INameScope nameScope)
    {
        // Covers the whole root grid while the editor is open, so clicks can't reach the list
        // behind it.
        var overlay = new Border { Background = OverlayBrush, ZIndex = 51 };
        BindTo(overlay, Visual.IsVisibleProperty, "IsEditorOpen");

        var card = BuildModalCard(560, 24);
        card.MinWidth = 480;
        overlay.Child = card;

        // Only the form row is star-sized, so it absorbs any spare or missing height.
        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 16
        };
        card.Child = body;

        var titleBar = new DockPanel { LastChildFill = false };
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 360
        };
        DockPanel.SetDock(title, Dock.Left);
        BindTo(title, TextBlock.TextProperty, "EditorTitle");
        UseResource(title, TextBlock.FontSizeProperty, "AppFontSizeModalTitle");
        titleBar.Children.Add(title);
        titleBar.Children.Add(BuildCloseButton("CloseEditorCommand"));
        body.Children.Add(titleBar);

        var status = BuildStatusText();
        Grid.SetRow(status, 1);
        body.Children.Add(status);

        // MaxHeight 440 keeps the form scrollable inside the card on short windows. The title bar
        // and the save footer stay in view.
        var formScroller = new ScrollViewer
        {
            MaxHeight = 440,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(formScroller, 2);

        var form = new StackPanel { Spacing = 18, HorizontalAlignment = HorizontalAlignment.Stretch };
        formScroller.Content = form;

        form.Children.Add(BuildField("CodeLabel", BuildTextField("EditCode", "CodeLabel")));
        form.Children.Add(BuildField("NameLabel", BuildTextField("EditName", "NameLabel")));

        var categoryRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        var categoryPicker = BuildPicker(nameScope, "CategoryPickerToggle", "ToggleCategoryPickerCommand",
            "SelectedCategoryText", "IsCategoryPickerOpen", "CategoryPicks", "SelectedCategoryPick", 400,
            new FuncDataTemplate<CatalogCategoryPick>((pick, _) => CreateCategoryPickItem(pick)));
        Grid.SetColumn(categoryPicker, 0);
        categoryRow.Children.Add(categoryPicker);

        // Stretches to the picker's height with a MinHeight of 40, which matches the picker
        // shell's MinHeight.
        var manageCategories = new Button
        {
            MinHeight = 40,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(14, 0, 14, 0)
        };
        Grid.SetColumn(manageCategories, 1);
        BindTo(manageCategories, ContentControl.ContentProperty, "CategoriesButtonText");
        BindTo(manageCategories, Button.CommandProperty, "ManageCategoriesCommand");
        manageCategories.Classes.Add("secondaryButton");
        BindTo(manageCategories, Visual.IsVisibleProperty, "CanEdit");
        BindTo(manageCategories, ToolTip.TipProperty, "CategoriesButtonText");
        categoryRow.Children.Add(manageCategories);
        form.Children.Add(BuildField("CategoryLabel", categoryRow));

        form.Children.Add(BuildField("UomLabel", BuildPicker(nameScope, "UomPickerToggle", "ToggleUomPickerCommand",
            "EditUom", "IsUomPickerOpen", "UomOptions", "EditUom", 280, null)));

        var consumable = new CheckBox
        {
            Margin = new Thickness(0, 4, 0, 8),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        BindTo(consumable, ContentControl.ContentProperty, "ConsumableLabel");
        BindTo(consumable, ToggleButton.IsCheckedProperty, "EditIsConsumable");
        form.Children.Add(consumable);
        body.Children.Add(formScroller);

        var footer = new DockPanel
        {
            LastChildFill = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(footer, 3);
        var save = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinWidth = 0
        };
        BindTo(save, ContentControl.ContentProperty, "SaveButtonText");
        BindTo(save, Button.CommandProperty, "SaveCommand");
        save.Classes.Add("primaryButton");
        footer.Children.Add(save);
        body.Children.Add(footer);

        return overlay;
    }

    private Control BuildCategoriesOverlay()
    {
        // ZIndex 52 is one above the editor overlay's 51. Managing categories from inside the
        // editor then shows this panel on top.
        var overlay = new Border { Background = OverlayBrush, ZIndex = 52 };
        BindTo(overlay, Visual.IsVisibleProperty, "IsCategoriesOpen");

        var card = BuildModalCard(760, 20);
        overlay.Child = card;

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 14
        };
        card.Child = body;

        var titleBar = new DockPanel { LastChildFill = false, VerticalAlignment = VerticalAlignment.Center };
        var close = BuildCloseButton("CloseCategoriesCommand");
        close.VerticalAlignment = VerticalAlignment.Center;
        titleBar.Children.Add(close);
        // The badge text path goes through the view model's Categories object, while this
        // overlay's DataContext is still the page view model.
        var badge = BuildBadge("Categories.BadgeText", true);
        DockPanel.SetDock(badge, Dock.Left);
        titleBar.Children.Add(badge);
        body.Children.Add(titleBar);

        // The nested view gets its own DataContext from the "Categories" property. Its bindings
        // therefore resolve against that object and not this page's view model.
        var categoriesView = new CatalogCategoriesView { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(categoriesView, 1);
        BindTo(categoriesView, StyledElement.DataContextProperty, "Categories");
        body.Children.Add(categoriesView);

        return overlay;
    }

    /// <summary>
    /// Centered with a MaxWidth, the card shrinks on narrow windows. The 24-unit margin keeps it
    /// off the overlay edges.
    /// </summary>
    private static Border BuildModalCard(double maxWidth, double padding)
    {
        var card = new Border
        {
            MaxWidth = maxWidth,
            Margin = new Thickness(24),
            Padding = new Thickness(padding),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        UseResource(card, Border.BackgroundProperty, "AppFieldBgBrush");
        UseResource(card, Border.BorderBrushProperty, "AppCardBorderBrush");
        return card;
    }

    private static Button BuildCloseButton(string commandPath)
    {
        var button = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Close } };
        DockPanel.SetDock(button, Dock.Right);
        BindTo(button, Button.CommandProperty, commandPath);
        button.Classes.Add("modalCloseIconButton");
        BindTo(button, ToolTip.TipProperty, "CloseText");
        BindTo(button, AutomationProperties.NameProperty, "CloseText");
        return button;
    }

    /// <summary>
    /// centerVertically is set only in the categories title bar. There the badge sits in a
    /// DockPanel next to the close button. The page header keeps top alignment.
    /// </summary>
    private static Border BuildBadge(string textPath, bool centerVertically)
    {
        // A radius of 999 exceeds half of any plausible badge height, which gives a pill shape
        // whatever the text size.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1)
        };
        if (centerVertically)
        {
            badge.VerticalAlignment = VerticalAlignment.Center;
        }
        UseResource(badge, Border.BackgroundProperty, "AppBadgeBgBrush");
        UseResource(badge, Border.BorderBrushProperty, "AppBadgeBorderBrush");

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        UseResource(dot, Shape.FillProperty, "AppBadgeDotBrush");
        content.Children.Add(dot);

        var label = new TextBlock();
        BindTo(label, TextBlock.TextProperty, textPath);
        label.Classes.Add("labelCaps");
        UseResource(label, TextBlock.ForegroundProperty, "AppBadgeLabelBrush");
        if (centerVertically)
        {
            label.VerticalAlignment = VerticalAlignment.Center;
        }
        content.Children.Add(label);

        badge.Child = content;
        return badge;
    }

    private static TextBlock BuildStatusText()
    {
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindTo(status, TextBlock.TextProperty, "StatusMessage");
        status.Classes.Add("bodyGrey");
        UseResource(status, TextBlock.FontSizeProperty, "AppFontSizeLink");
        // The status line collapses when the message is null or empty. No blank gap is left in the
        // header or the editor.
        BindTo(status, Visual.IsVisibleProperty, "StatusMessage", converter: StringConverters.IsNotNullOrEmpty);
        return status;
    }

    private static StackPanel BuildField(string labelPath, Control input)
    {
        var field = new StackPanel { Spacing = 6 };
        var label = new TextBlock();
        BindTo(label, TextBlock.TextProperty, labelPath);
        UseResource(label, TextBlock.ForegroundProperty, "AppLabelBrush");
        UseResource(label, TextBlock.FontSizeProperty, "AppFontSizeLink");
        field.Children.Add(label);
        field.Children.Add(input);
        return field;
    }

    private static Border BuildTextField(string textPath, string placeholderPath)
    {
        var shell = new Border();
        shell.Classes.Add("inputShell");
        var input = new TextBox();
        input.Classes.Add("fieldInput");
        BindTo(input, TextBox.TextProperty, textPath);
        BindTo(input, TextBox.PlaceholderTextProperty, placeholderPath);
        shell.Child = input;
        return shell;
    }

    /// <summary>
    /// Builds a button plus popup list in place of a ComboBox. Open state, items and selection all
    /// come from view-model paths, so the view model controls when it opens and closes.
    /// </summary>
    private static Border BuildPicker(INameScope nameScope, string toggleName, string commandPath, string textPath,
        string isOpenPath, string itemsPath, string selectedPath, double popupMaxWidth, IDataTemplate itemTemplate)
    {
        var shell = new Border { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 40 };
        shell.Classes.Add("inputShell");
        var host = new Grid();
        shell.Child = host;

        var toggle = new Button
        {
            Name = toggleName,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // Registered so the toggle can be found by name, such as "CategoryPickerToggle", after
        // InitializeComponent completes the scope.
        nameScope.Register(toggleName, toggle);
        toggle.Classes.Add("workspaceFieldDropdown");
        BindTo(toggle, Button.CommandProperty, commandPath);

        var toggleContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(text, 0);
        BindTo(text, TextBlock.TextProperty, textPath);
        UseResource(text, TextBlock.ForegroundProperty, "AppFieldTextBrush");
        toggleContent.Children.Add(text);

        var glyph = new Path { Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(glyph, 1);
        glyph.Classes.Add("workspaceFieldDropdownGlyph");
        UseResource(glyph, Layoutable.WidthProperty, "AppIconSizeFieldChevron");
        UseResource(glyph, Layoutable.HeightProperty, "AppIconSizeFieldChevronHeight");
        UseResource(glyph, Path.DataProperty, "AppComboBoxDropGlyph");
        UseResource(glyph, Shape.FillProperty, "AppFieldTextBrush");
        toggleContent.Children.Add(glyph);

        toggle.Content = toggleContent;
        host.Children.Add(toggle);

        var popup = new Popup
        {
            PlacementTarget = toggle,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = true,
            VerticalOffset = 4
        };
        // Two-way so a light dismiss (a click outside) writes false back to the view model's open
        // flag. Otherwise the flag would stay true and the next toggle would get out of step.
        BindTo(popup, Popup.IsOpenProperty, isOpenPath, BindingMode.TwoWay);

        var popupBorder = new Border
        {
            MaxWidth = popupMaxWidth,
            MaxHeight = 280,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #28000000")
        };
        // The popup content lives outside the toggle's layout, so its width is tied to the
        // toggle's measured Bounds. The list then opens at least as wide as the field, and
        // popupMaxWidth caps it.
        popupBorder.Bind(Layoutable.MinWidthProperty, new Binding("Bounds.Width") { Source = toggle });
        UseResource(popupBorder, Border.BackgroundProperty, "AppFieldBgBrush");
        UseResource(popupBorder, Border.BorderBrushProperty, "AppCardBorderBrush");

        var list = new ListBox();
        list.Classes.Add("companyPickerList");
        BindTo(list, ItemsControl.ItemsSourceProperty, itemsPath);
        // Two-way so a pick in the list updates the view model. For the unit picker, selectedPath
        // and textPath are both "EditUom", so the chosen option also becomes the toggle's caption.
        BindTo(list, SelectingItemsControl.SelectedItemProperty, selectedPath, BindingMode.TwoWay);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // A null template leaves the ListBox default item display, which the unit picker relies
        // on.
        if (itemTemplate != null)
        {
            list.ItemTemplate = itemTemplate;
        }

        popupBorder.Child = list;
        popup.Child = popupBorder;
        host.Children.Add(popup);
        return shell;
    }

    /// <summary>
    /// Default mode leaves the direction to each property's own default binding mode. Only the
    /// search box and the pickers ask for TwoWay explicitly.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path,
        BindingMode mode = BindingMode.Default, IValueConverter converter = null)
    {
        target.Bind(property, new Binding(path) { Mode = mode, Converter = converter });
    }

    private static void UseResource(Control target, AvaloniaProperty property, string key)
    {
        // Uses a resource observable, not a one-time lookup, so the property follows resource
        // changes such as theme switches.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
