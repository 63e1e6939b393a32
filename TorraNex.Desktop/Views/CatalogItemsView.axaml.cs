/*
 * Builds the catalog items page in code: a scrolling page with a header, a search and add toolbar
 * and a read-only DataGrid of items, plus two modal overlays for the item editor and the
 * categories. Their visibility is driven by view-model flags. Almost every text, command and
 * visibility is a binding that resolves against the view's CatalogItemsViewModel DataContext, and
 * theme values come from resource observables. Controls that are looked up by name, such as the
 * grid and the picker toggles, are registered in one NameScope that is set on the view after the
 * tree is built. At runtime the view attaches grid handlers that re-apply the selected-row text
 * foreground, refreshes the actions column header when the DataContext changes or the view loads,
 * and turns a left click on a row into an edit request. Each row's action cell gets its own name
 * scope, so it reaches page-level members through RootBinding.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using TorraNex.Desktop.Infrastructure;
using TorraNex.Desktop.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;
using Path = Avalonia.Controls.Shapes.Path;

namespace TorraNex.Desktop.Views;

public partial class CatalogItemsView : UserControl
{
    /// <summary>The grid the code-built view registers by name.</summary>
    private DataGrid? ItemsGrid => this.FindControl<DataGrid>("ItemsGrid");

    /// <summary>
    /// InitializeComponent has to run first, because the ItemsGrid lookup used by every handler
    /// below returns null until the name scope exists. The layout persistence call is given the
    /// same name that BuildItemsGrid registers.
    /// </summary>
    public CatalogItemsView()
    {
        InitializeComponent();
        // The actions column header is assigned as a plain value rather than bound, so it has to
        // be reassigned whenever a new view model arrives.
        DataContextChanged += (_, _) =>
        {
            ApplyLocalizedCatalogChrome();
        };
        Loaded += OnCatalogItemsLoaded;
        // The grid handlers are added on attach and removed on detach, which keeps the grid from
        // calling into this view while it is out of the visual tree.
        AttachedToVisualTree += OnCatalogItemsAttachedToVisualTree;
        DetachedFromVisualTree += OnCatalogItemsDetachedFromVisualTree;
        DataGridLayoutPersistence.AttachByName(this, "ItemsGrid", "catalog-items-v6");
    }

    private void OnCatalogItemsAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // ItemsGrid runs a FindControl lookup on each access, so a view whose scope lacks the grid
        // skips the subscription.
        if (ItemsGrid is null)
            return;
        ItemsGrid.SelectionChanged += OnItemsGridSelectionChangedForTextChrome;
        ItemsGrid.LayoutUpdated += OnItemsGridLayoutUpdatedForTextChrome;
    }

    private void OnCatalogItemsDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (ItemsGrid is null)
            return;
        ItemsGrid.SelectionChanged -= OnItemsGridSelectionChangedForTextChrome;
        ItemsGrid.LayoutUpdated -= OnItemsGridLayoutUpdatedForTextChrome;
    }

    /// <summary>
    /// This handler is an instance method only because it is subscribed and unsubscribed by name.
    /// It captures just the grid, so both queued calls style the same grid even if selection
    /// changes again before they run.
    /// </summary>
    private void OnItemsGridSelectionChangedForTextChrome(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;
        // Selection events can fire before row presenter chrome is updated.
        // Re-apply on Render and Loaded passes to make chrome format change deterministic.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid),
            Avalonia.Threading.DispatcherPriority.Render);
        // The same chrome call is queued a second time at Loaded priority, so one of the two
        // passes can run after the row presenters have caught up.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// This handler is static because it needs nothing but the sender. LayoutUpdated fires on every
    /// layout pass, for example during scrolling or resizing, so the chrome call repeats just as
    /// often.
    /// </summary>
    private static void OnItemsGridLayoutUpdatedForTextChrome(object? sender, EventArgs e)
    {
        if (sender is not DataGrid grid)
            return;
        // Re-apply chrome only when grid layout changes; selection handler covers pure selection updates.
        WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
    }

    private void OnCatalogItemsLoaded(object? sender, RoutedEventArgs e)
    {
        ApplyLocalizedCatalogChrome();
    }

    /// <summary>
    /// Finds the first column whose Tag equals "actions" and sets its header to the localized
    /// InvColAction text, replacing the literal "Action" set in BuildItemsGrid. The loop stops
    /// after the first match. Nothing changes when the grid is missing or the DataContext is not a
    /// CatalogItemsViewModel.
    /// </summary>
    private void ApplyLocalizedCatalogChrome()
    {
        if (ItemsGrid is null || DataContext is not CatalogItemsViewModel vm)
            return;
        foreach (var col in ItemsGrid.Columns)
        {
            // This is a constant pattern. It matches only a string Tag equal to "actions", so the
            // text columns' tags never match.
            if (col.Tag is not "actions")
                continue;
            if (col is not DataGridTemplateColumn tcol)
                continue;
            tcol.Header = vm.InvColAction;
            break;
        }
    }

    /// <summary>
    /// Single-click a row in the grid for catalog item edit (<see cref="CatalogItemsViewModel.BeginEditItemFromGrid"/>).
    /// <para>
    /// Do not use <c>AddHandler(InputElement.PointerPressedEvent, …, handledEventsToo: true)</c>: on Avalonia 12,
    /// <c>DataGrid</c> marks <c>PointerPressed</c> handled for normal cell hits, so we never see the press. Instead
    /// attach the XAML <c>PointerPressed</c> handler on the grid (not the row subtree) and leave bubbling unhandled.
    /// </para>
    /// </summary>
    private void ItemsGrid_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The button state is read from the pointer point, so right or middle presses never start
        // an edit.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (sender is not DataGrid)
            return;
        if (DataContext is not CatalogItemsViewModel vm)
            return;
        if (e.Source is not Control src)
            return;
        // A press anywhere inside a Button, such as the row's action dropdown toggle, is left to
        // that button. Without this check, opening the action menu would also open the editor.
        if (src.FindAncestorOfType<Button>() is not null)
            return;

        // Clicks on headers or on the empty area below the rows have no DataGridRow ancestor and
        // end here.
        DataGridRow? row = src.FindAncestorOfType<DataGridRow>();
        if (row?.DataContext is not CatalogItemGridRow catRow)
            return;
        vm.BeginEditItemFromGrid(catRow);
    }

    /// <summary>
    /// Semi-transparent black in ARGB form: alpha 0x99 out of 0xFF, drawn behind both modal cards.
    /// </summary>
    private static readonly IBrush OverlayBrush = new ImmutableSolidColorBrush(0x99000000);

    /// <summary>
    /// All three children share the single cell of the root Grid, so the overlays lie over the
    /// page. Later children draw above earlier ones, and the ZIndex values 51 and 52 keep the
    /// categories overlay above the editor. BuildPage and BuildEditorOverlay register names into
    /// nameScope while building. The scope is attached to the view and completed only after every
    /// named control has been registered.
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

    /// <summary>
    /// Stacks the header, toolbar and grid in three Auto rows. The grid's own vertical scrolling is
    /// disabled, so this outer ScrollViewer scrolls the whole page, grid included. Horizontal page
    /// scrolling is disabled, which leaves horizontal overflow to the grid's own scrollbar.
    /// </summary>
    private Control BuildPage(INameScope nameScope)
    {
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
        // Passing false leaves the page badge at its default vertical alignment, unlike the
        // centred badge in the categories title bar.
        intro.Children.Add(BuildBadge("PageTitle", false));

        var subtitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 720
        };
        BindTo(subtitle, TextBlock.TextProperty, "Intro");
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
        BindTo(categoriesButton, ContentControl.ContentProperty, "ManageCategoriesLabel");
        BindTo(categoriesButton, Button.CommandProperty, "OpenCategoriesModalCommand");
        categoriesButton.Classes.Add("secondaryButton");
        // The header button and the toolbar add button both disappear when CanMutateCatalog is
        // false, as do the editor's category button and every row action cell.
        BindTo(categoriesButton, Visual.IsVisibleProperty, "CanMutateCatalog");
        headerRow.Children.Add(categoriesButton);

        header.Children.Add(headerRow);
        header.Children.Add(BuildStatusText());
        content.Children.Add(header);

        // With LastChildFill, the actions panel docked right must be added before the count text,
        // so the count fills whatever space is left on the left.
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
        // The explicit TwoWay mode writes every edit of the search box back to ItemSearchText on
        // the view model.
        BindTo(search, TextBox.TextProperty, "ItemSearchText", BindingMode.TwoWay);
        BindTo(search, TextBox.PlaceholderTextProperty, "ItemSearchPlaceholder");
        search.Classes.Add("fieldInput");
        searchShell.Child = search;
        actions.Children.Add(searchShell);

        var addButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindTo(addButton, ContentControl.ContentProperty, "AddItemButtonLabel");
        BindTo(addButton, Button.CommandProperty, "OpenAddItemModalCommand");
        addButton.Classes.Add("primaryButton");
        BindTo(addButton, Visual.IsVisibleProperty, "CanMutateCatalog");
        actions.Children.Add(addButton);
        toolbar.Children.Add(actions);

        var count = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindTo(count, TextBlock.TextProperty, "GridSection");
        toolbar.Children.Add(count);
        content.Children.Add(toolbar);

        content.Children.Add(BuildItemsGrid(nameScope));
        return scroller;
    }

    /// <summary>
    /// The grid is given a Name and also registered in the scope, so FindControl can find it.
    /// IsReadOnly keeps cells out of in-place editing; items are changed only through the editor
    /// overlay.
    /// </summary>
    private DataGrid BuildItemsGrid(INameScope nameScope)
    {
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
        BindTo(grid, DataGrid.ItemsSourceProperty, "FilteredRows");
        BindTo(grid, DataGrid.SelectedItemProperty, "SelectedRow");
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
        // A direct subscription on the grid, which is the form the summary on
        // ItemsGrid_OnPointerPressed requires.
        grid.PointerPressed += ItemsGrid_OnPointerPressed;

        // The three star columns split the leftover width equally, and the unit and consumable
        // columns stay at 120 and 160 pixels. Each column's minimum width applies once the grid is
        // too narrow for these sizes.
        AddTextColumn(grid, "code", "InvColCode", "Code", new DataGridLength(1, DataGridLengthUnitType.Star), 80);
        AddTextColumn(grid, "name", "InvColName", "Name", new DataGridLength(1, DataGridLengthUnitType.Star), 200);
        AddTextColumn(grid, "category", "InvColCategory", "CategoryName", new DataGridLength(1, DataGridLengthUnitType.Star), 96);
        AddTextColumn(grid, "uom", "InvColUom", "Uom", new DataGridLength(120), 96);
        AddTextColumn(grid, "consumable", "InvColConsumable", "ConsumableLabel", new DataGridLength(160), 140);

        // The "actions" Tag is the marker ApplyLocalizedCatalogChrome searches for. The template
        // ignores its row argument, because the built cell binds through its inherited
        // DataContext, which is the row item.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Tag = "actions",
            Header = "Action",
            Width = new DataGridLength(132),
            MinWidth = 100,
            CanUserResize = true,
            CanUserReorder = false,
            CellTemplate = new FuncDataTemplate<CatalogItemGridRow>((row, _) => BuildItemActionsCell())
        });

        return grid;
    }

    /// <summary>
    /// A DataGridColumn is not a control and inherits no DataContext, so the header binding names
    /// the grid as its Source and reads "DataContext." plus the header path. The value binding, by
    /// contrast, resolves against each row item.
    /// </summary>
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
        column.Bind(DataGridColumn.HeaderProperty, new Binding("DataContext." + headerPath) { Source = grid });
        grid.Columns.Add(column);
    }

    /// <summary>
    /// Lays out title bar, status, form and footer in four rows, with only the form row taking star
    /// height. The form scroller's MaxHeight keeps tall forms from pushing the Save button out of
    /// view. ZIndex 51 sits just below the categories overlay, so categories opened from this
    /// editor appear on top of it.
    /// </summary>
    private Control BuildEditorOverlay(INameScope nameScope)
    {
        var overlay = new Border { Background = OverlayBrush, ZIndex = 51 };
        BindTo(overlay, Visual.IsVisibleProperty, "IsItemEditorModalOpen");

        var card = BuildModalCard(560, 24);
        card.MinWidth = 480;
        overlay.Child = card;

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 16
        };
        card.Child = body;

        // LastChildFill is off so the title docks left and the close button, docked right by
        // BuildCloseButton, stays at its natural size.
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
        titleBar.Children.Add(BuildCloseButton("CloseItemEditorModalCommand"));
        body.Children.Add(titleBar);

        var status = BuildStatusText();
        Grid.SetRow(status, 1);
        body.Children.Add(status);

        var formScroller = new ScrollViewer
        {
            MaxHeight = 440,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(formScroller, 2);

        var form = new StackPanel { Spacing = 18, HorizontalAlignment = HorizontalAlignment.Stretch };
        formScroller.Content = form;

        form.Children.Add(BuildField("InvCode", BuildTextField("EditCode", "InvCode")));
        form.Children.Add(BuildField("InvName", BuildTextField("EditName", "InvName")));

        var categoryRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The toggle shows EditCategoryDisplay while the list selects into EditCategory. Category
        // items are drawn by BuildTrimmedTextCell, which reads each pick's Name.
        var categoryPicker = BuildPicker(nameScope, "CategoryPickerToggle", "ToggleCategoryPickerCommand",
            "EditCategoryDisplay", "IsCategoryPickerOpen", "CategoryOptions", "EditCategory", 400,
            new FuncDataTemplate<CatalogCategoryPick>((pick, _) => BuildTrimmedTextCell()));
        Grid.SetColumn(categoryPicker, 0);
        categoryRow.Children.Add(categoryPicker);

        var manageCategories = new Button
        {
            MinHeight = 40,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(14, 0, 14, 0)
        };
        Grid.SetColumn(manageCategories, 1);
        BindTo(manageCategories, ContentControl.ContentProperty, "ManageCategoriesLabel");
        BindTo(manageCategories, Button.CommandProperty, "OpenCategoriesFromEditorCommand");
        manageCategories.Classes.Add("secondaryButton");
        BindTo(manageCategories, Visual.IsVisibleProperty, "CanMutateCatalog");
        BindTo(manageCategories, ToolTip.TipProperty, "ManageCategoriesLabel");
        categoryRow.Children.Add(manageCategories);
        form.Children.Add(BuildField("InvCategory", categoryRow));

        // The unit picker uses EditUom both as the toggle text and as the selection. It passes no
        // item template, so the ListBox renders the options with its default display.
        form.Children.Add(BuildField("InvUom", BuildPicker(nameScope, "UomPickerToggle", "ToggleUomPickerCommand",
            "EditUom", "IsUomPickerOpen", "UomOptions", "EditUom", 280, null)));

        var consumable = new CheckBox
        {
            Margin = new Thickness(0, 4, 0, 8),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        BindTo(consumable, ContentControl.ContentProperty, "InvConsumableChk");
        BindTo(consumable, ToggleButton.IsCheckedProperty, "EditIsConsumable");
        form.Children.Add(consumable);
        body.Children.Add(formScroller);

        // The footer holds one child, and with LastChildFill that Save button stretches across the
        // full card width.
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
        BindTo(save, ContentControl.ContentProperty, "SaveLabel");
        BindTo(save, Button.CommandProperty, "SaveItemCommand");
        save.Classes.Add("primaryButton");
        footer.Children.Add(save);
        body.Children.Add(footer);

        return overlay;
    }

    /// <summary>
    /// Nothing here needs lookup by name, so no scope is passed in. The close button is added first
    /// and docks right, and the badge then docks left. The badge text path runs through the outer
    /// view model, while the embedded CatalogCategoriesView gets CategoriesModal as its own
    /// DataContext.
    /// </summary>
    private Control BuildCategoriesOverlay()
    {
        var overlay = new Border { Background = OverlayBrush, ZIndex = 52 };
        BindTo(overlay, Visual.IsVisibleProperty, "IsCategoriesModalOpen");

        var card = BuildModalCard(760, 20);
        overlay.Child = card;

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 14
        };
        card.Child = body;

        var titleBar = new DockPanel { LastChildFill = false, VerticalAlignment = VerticalAlignment.Center };
        var close = BuildCloseButton("CloseCategoriesModalCommand");
        close.VerticalAlignment = VerticalAlignment.Center;
        titleBar.Children.Add(close);
        var badge = BuildBadge("CategoriesModal.BadgeText", true);
        DockPanel.SetDock(badge, Dock.Left);
        titleBar.Children.Add(badge);
        body.Children.Add(titleBar);

        var categoriesView = new CatalogCategoriesView { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(categoriesView, 1);
        BindTo(categoriesView, StyledElement.DataContextProperty, "CategoriesModal");
        body.Children.Add(categoriesView);

        return overlay;
    }

    /// <summary>
    /// Centres a bordered card with a 24-pixel outer margin and the given maximum width and
    /// padding. Background and border come from resource observables, so a theme change restyles
    /// open modals.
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

    /// <summary>
    /// The button docks itself right, so callers only have to add it to a DockPanel. The tooltip
    /// and the automation name share EditorCloseLabel, which gives the icon-only button an
    /// accessible name.
    /// </summary>
    private static Button BuildCloseButton(string commandPath)
    {
        var button = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Close } };
        DockPanel.SetDock(button, Dock.Right);
        BindTo(button, Button.CommandProperty, commandPath);
        button.Classes.Add("modalCloseIconButton");
        BindTo(button, ToolTip.TipProperty, "EditorCloseLabel");
        BindTo(button, AutomationProperties.NameProperty, "EditorCloseLabel");
        return button;
    }

    /// <summary>
    /// A corner radius of 999 is far larger than half of any badge height, so the ends are drawn
    /// fully rounded into a pill. The centerVertically flag centres both the badge and its label,
    /// which the categories title bar needs.
    /// </summary>
    private static Border BuildBadge(string textPath, bool centerVertically)
    {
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

    /// <summary>
    /// Used by both the page header and the editor, so both show the same StatusMessage. The
    /// IsNotNullOrEmpty converter hides the block whenever there is no message.
    /// </summary>
    private static TextBlock BuildStatusText()
    {
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindTo(status, TextBlock.TextProperty, "StatusMessage");
        status.Classes.Add("bodyGrey");
        UseResource(status, TextBlock.FontSizeProperty, "AppFontSizeLink");
        BindTo(status, Visual.IsVisibleProperty, "StatusMessage", converter: StringConverters.IsNotNullOrEmpty);
        return status;
    }

    /// <summary>
    /// Puts a bound label above any input control, with label colour and size taken from resources.
    /// </summary>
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

    /// <summary>
    /// The Text binding uses the default mode, which for TextBox.Text is two-way, so edits flow
    /// back to the EditCode and EditName paths.
    /// </summary>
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
    /// Builds a dropdown from a Button and a Popup that share one Grid cell. The button's command
    /// toggles the view-model flag behind isOpenPath. IsOpen is bound two-way, so a light-dismiss
    /// click outside writes false back to that flag. The selection is also two-way, so a pick in
    /// the list updates selectedPath directly.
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
        BindTo(popup, Popup.IsOpenProperty, isOpenPath, BindingMode.TwoWay);

        var popupBorder = new Border
        {
            MaxWidth = popupMaxWidth,
            MaxHeight = 280,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #28000000")
        };
        // MinWidth follows the toggle's rendered width, so the list is never narrower than the
        // field. popupMaxWidth (400 for categories, 280 for units) caps how wide it can grow.
        popupBorder.Bind(Layoutable.MinWidthProperty, new Binding("Bounds.Width") { Source = toggle });
        UseResource(popupBorder, Border.BackgroundProperty, "AppFieldBgBrush");
        UseResource(popupBorder, Border.BorderBrushProperty, "AppCardBorderBrush");

        var list = new ListBox();
        list.Classes.Add("companyPickerList");
        BindTo(list, ItemsControl.ItemsSourceProperty, itemsPath);
        BindTo(list, SelectingItemsControl.SelectedItemProperty, selectedPath, BindingMode.TwoWay);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // A null template leaves the ListBox's default item display in place.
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
    /// Without a Source, the path resolves against the target's DataContext. Default mode uses the
    /// property's registered binding mode, and a null converter applies none.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path,
        BindingMode mode = BindingMode.Default, IValueConverter converter = null)
    {
        target.Bind(property, new Binding(path) { Mode = mode, Converter = converter });
    }

    /// <summary>
    /// The resource is looked up from the target's place in the tree and re-pushed whenever it
    /// changes, such as on a theme switch.
    /// </summary>
    private static void UseResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Holds a grid reference so the selected-row chrome call can be made as an instance method.
    /// The grid field must be set before ApplySelectedRowsForeground is called.
    /// </summary>
    private sealed class SelectedRowsStyler
    {
        public DataGrid grid;

        internal void ApplySelectedRowsForeground()
        {
            WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
        }
    }

    /// <summary>
    /// Built once per row by the actions column template. The toggle command and IsActionPopupOpen
    /// bind to the row item, while labels, visibility and the edit and delete commands go through
    /// RootBinding to the page view model. Each menu button's CommandParameter is an empty Binding,
    /// which passes the row item itself.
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
        shell.Bind(IsVisibleProperty, RootBinding("CanMutateCatalog"));

        var host = new Grid();
        shell.Child = host;

        var toggle = new Button
        {
            Name = "ItemActionToggle",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        host.Children.Add(toggle);

        // Each cell gets its own scope, so every row can register the same "ItemActionToggle" name
        // without clashing.
        var scope = new NameScope();
        scope.Register("ItemActionToggle", toggle);
        NameScope.SetNameScope(shell, scope);

        toggle.Classes.Add("workspaceFieldDropdown");
        toggle.Classes.Add("catalogItemsActionDropdown");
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
        label.Bind(TextBlock.TextProperty, RootBinding("InvColAction"));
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
        // A Binding with a Source and no path yields the Source itself, so the popup is anchored
        // to this cell's toggle.
        popup.Bind(Popup.PlacementTargetProperty, new Binding { Source = toggle });
        popup.Placement = PlacementMode.BottomEdgeAlignedLeft;
        popup.Bind(Popup.IsOpenProperty, new Binding("IsActionPopupOpen") { Mode = BindingMode.TwoWay });
        popup.IsLightDismissEnabled = true;
        popup.VerticalOffset = 4d;

        var panel = new Border();
        popup.Child = panel;
        panel.Classes.Add("membersRoleDropdownPanel");
        // Width and MinWidth both track the toggle, so the action menu is exactly as wide as the
        // cell's dropdown.
        panel.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width") { Source = toggle });
        panel.Bind(Layoutable.MinWidthProperty, new Binding("Bounds.Width") { Source = toggle });
        panel.MaxHeight = 280d;

        var menu = new StackPanel();
        panel.Child = menu;
        menu.Spacing = 0d;

        var editItem = new Button();
        menu.Children.Add(editItem);
        editItem.Classes.Add("catalogItemActionMenuItem");
        editItem.Bind(ContentControl.ContentProperty, RootBinding("ContextMenuEditLabel"));
        editItem.Bind(Button.CommandProperty, RootBinding("OpenEditItemModalCommand"));
        editItem.Bind(Button.CommandParameterProperty, new Binding());

        var deleteItem = new Button();
        menu.Children.Add(deleteItem);
        deleteItem.Classes.Add("catalogItemActionMenuItem");
        deleteItem.Bind(ContentControl.ContentProperty, RootBinding("DeleteLabel"));
        deleteItem.Bind(Button.CommandProperty, RootBinding("DeleteItemRowCommand"));
        deleteItem.Bind(Button.CommandParameterProperty, new Binding());

        return shell;
    }

    /// <summary>
    /// Takes the view itself as source, because each cell shell registers a private scope where
    /// "CatItemsRoot" would not be found; the path reaches into the root's DataContext, not the row's.
    /// </summary>
    private Binding RootBinding(string path) => new Binding($"DataContext.{path}") { Source = this };

    /// <summary>
    /// Shows each category option's Name, ending it with an ellipsis when it exceeds the popup's
    /// maximum width.
    /// </summary>
    private static Control BuildTrimmedTextCell()
    {
        var textBlock = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }
}
