/*
 * Builds an inventory screen in code: a header, a toolbar with search, an empty-row toggle and a
 * site filter popup, a data grid of inventory rows with quantity cells and a per-row transfer
 * button, and two modal overlays for managing sites and for transferring stock. Almost every value
 * binds by property path to the view's DataContext. Theme values come from resource lookups that
 * follow each element's resource chain. InitializeComponent builds the tree and registers named
 * controls in one name scope, then the constructor wires layout persistence and visual-tree attach
 * and detach handlers. While the view is attached, the grid's LayoutUpdated and SelectionChanged
 * handlers flatten the quantity text boxes' borders and repaint the text of selected rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media.Immutable;
using TorraNex.Desktop.ViewModels;
using Material.Icons.Avalonia;
using MaterialIconKind = Material.Icons.MaterialIconKind;
using Path = Avalonia.Controls.Shapes.Path;
using TorraNex.Desktop.Converters;
using TorraNex.Desktop.Infrastructure;

namespace TorraNex.Desktop.Views;

public partial class InventoryView : UserControl
{
    /// <summary>
    /// Set on attach and cleared on detach. It is also the search root for
    /// FindQuantityFocusControlForRow, which yields null while this is null.
    /// </summary>
    private DataGrid? _inventoryGrid;

    public InventoryView()
    {
        // Builds the whole control tree and name scope, so the grid registered as "InventoryGrid"
        // exists before its name is handed to layout persistence below.
        InitializeComponent();

        // Ties the named grid to DataGridLayoutPersistence under the key passed here; what is
        // stored and restored is decided inside that helper.
        DataGridLayoutPersistence.AttachByName(this, "InventoryGrid", "inventory-v6");

        // Grid handlers are hooked per attach, not here, so a view that leaves and re-enters the
        // visual tree resubscribes each time and holds no grid handlers while detached.
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Resolved through the name scope set at the end of InitializeComponent; if the lookup
        // fails, no grid handlers are attached.
        _inventoryGrid = this.FindControl<DataGrid>("InventoryGrid");
        if (_inventoryGrid is null)
            return;

        // Removing before adding keeps exactly one subscription even if attach is raised twice
        // without a detach in between.
        _inventoryGrid.LayoutUpdated -= OnInventoryGridLayoutUpdated;
        _inventoryGrid.LayoutUpdated += OnInventoryGridLayoutUpdated;

        // Same remove-then-add pattern, so one selection change never triggers duplicate deferred
        // repaints.
        _inventoryGrid.SelectionChanged -= OnInventoryGridSelectionChanged;
        _inventoryGrid.SelectionChanged += OnInventoryGridSelectionChanged;
    }

    /// <summary>
    /// Unsubscribes from the grid found on attach and drops the reference, so neither handler fires
    /// for a grid that is no longer shown and row focus lookups return null.
    /// </summary>
    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_inventoryGrid is not null)
        {
            _inventoryGrid.LayoutUpdated -= OnInventoryGridLayoutUpdated;
            _inventoryGrid.SelectionChanged -= OnInventoryGridSelectionChanged;
        }
        _inventoryGrid = null;
    }

    /// <summary>
    /// Avalonia 11: LayoutUpdated can call SolidColorBrush.ToUint32 during arrange for some transient
    /// cell/row containers (brush <see cref="IImmutableBrush"/> tries to cast to
    /// <see cref="ISolidColorBrush"/>).
    /// Defer one dispatcher tick after selection; re-apply after render so chrome matches on first paint.
    /// <see cref="WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows"/>
    /// must SetCurrentValue (not SetValue) on TextElement.Foreground guarded by Is&lt;ISolidColorBrush&gt;.
    /// </summary>
    private void OnInventoryGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only a DataGrid sender is handled; it is captured so the deferred calls repaint that
        // same grid.
        if (sender is not DataGrid grid)
            return;
        // The repaint is posted twice at two different priorities so it runs again after later
        // layout and render work, which matches the summary's re-apply after render.
        Dispatcher.UIThread.Post(() => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid), DispatcherPriority.Render);
        Dispatcher.UIThread.Post(() => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Static because everything it needs comes from the sender. It runs on every layout pass of
    /// the grid and walks all of the grid's visual descendants each time, so its cost grows with
    /// the number of realized cells.
    /// </summary>
    private static void OnInventoryGridLayoutUpdated(object? sender, EventArgs e)
    {
        if (sender is not DataGrid grid)
            return;

        // Matches only boxes carrying the inventoryQtyCellTextBox class, which CreateQtyEditShell
        // adds to both editable quantity boxes in each cell.
        foreach (var tb in grid.GetVisualDescendants().OfType<TextBox>().Where(t => t.Classes.Contains("inventoryQtyCellTextBox")))
        {
            // Template re-apply can reintroduce focus chrome; run flattening on each arrange.
            FlattenInventoryQtyTextBox(tb);
        }

        // Transient-safe field text paint pass
        WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
    }

    /// <summary>
    /// Remove Simple/global focus border, pseudo-class paint, and rounded caps that can paint as tall vertical bars.
    /// </summary>
    private static void FlattenInventoryQtyTextBox(TextBox tb)
    {
        // The box's own border and background are cleared first, then the same is done for its
        // template parts.
        tb.BorderThickness = new Thickness(0);
        tb.Background = Brushes.Transparent;
        tb.BorderBrush = Brushes.Transparent;

        // Forces the template to exist so the Border search below has parts to flatten; for a box
        // that is already templated the call leaves it as it is.
        tb.ApplyTemplate();
        // Every Border inside the template is zeroed and made transparent, not only the outermost
        // one, because any of them could paint focus chrome.
        foreach (var border in tb.GetVisualDescendants().OfType<Border>())
        {
            border.BorderThickness = new Thickness(0);
            border.Background = Brushes.Transparent;
            border.BorderBrush = Brushes.Transparent;
        }
    }

    /// <summary>
    /// Creates one name scope and registers the view as InvViewRoot. It then adds the quantity
    /// converter as a view resource before any grid cell is built, because CreateQtyEditShell finds
    /// it with FindResource when a cell template runs. The root Grid stacks the workspace and both
    /// overlays in one cell; the overlays' ZIndex of 50 makes them paint above the workspace
    /// whenever they are visible. The scope is set on the view and completed only after every
    /// Register call made by the builders.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Name = "InvViewRoot";
        nameScope.Register("InvViewRoot", this);
        Classes.Add("workspacePage");
        Resources.Add("InventoryQtyDecimalConverter", InventoryViewBuilders.BuildQtyConverter(null!));

        var root = new Grid();
        root.Children.Add(BuildWorkspace(nameScope));
        root.Children.Add(BuildSitesOverlay());
        root.Children.Add(BuildTransferOverlay(nameScope));
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Three Auto rows hold the header, toolbar and data grid; each builder assigns its own row
    /// index, 0, 1 and 2 in turn.
    /// </summary>
    private Control BuildWorkspace(INameScope nameScope)
    {
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            RowSpacing = 16
        };
        layout.Children.Add(BuildHeader());
        layout.Children.Add(BuildToolbar(nameScope));
        layout.Children.Add(BuildInventoryGrid(nameScope));

        // The page scrolls vertically only. With horizontal scrolling disabled, the content is
        // measured to the available width, so the data grid handles any extra width with its own
        // horizontal scrollbar.
        return new ScrollViewer
        {
            Margin = new Thickness(32, 32, 32, 24),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = layout
        };
    }

    private Control BuildHeader()
    {
        var header = new StackPanel { Spacing = 16 };
        // Header occupies row 0 of the workspace layout.
        Grid.SetRow(header, 0);

        // A star column for the intro text and an Auto column for the button keep the button at
        // its natural width on the right while the intro takes the rest.
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var intro = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetColumn(intro, 0);
        // Badge text comes from BadgeText. False leaves the badge label's vertical alignment at
        // its default.
        intro.Children.Add(BuildBadge("BadgeText", false));

        var subtitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 720
        };
        BindPath(subtitle, TextBlock.TextProperty, "Subtitle");
        subtitle.Classes.Add("bodyGrey");
        BindResource(subtitle, TextBlock.FontSizeProperty, "AppFontSizeWorkspaceSubheading");
        intro.Children.Add(subtitle);
        titleRow.Children.Add(intro);

        var manageSitesButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(manageSitesButton, 1);
        BindPath(manageSitesButton, ContentControl.ContentProperty, "ManageSitesLabel");
        BindPath(manageSitesButton, Button.CommandProperty, "OpenSitesCommand");
        manageSitesButton.Classes.Add("secondaryButton");
        // The button is hidden rather than disabled when CanManageSites is false.
        BindPath(manageSitesButton, Visual.IsVisibleProperty, "CanManageSites");
        titleRow.Children.Add(manageSitesButton);
        header.Children.Add(titleRow);

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindPath(status, TextBlock.TextProperty, "StatusMessage");
        status.Classes.Add("bodyGrey");
        BindResource(status, TextBlock.FontSizeProperty, "AppFontSizeLink");
        // The status line disappears when StatusMessage is null or empty, so it takes no vertical
        // space.
        status.Bind(Visual.IsVisibleProperty, new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(status);

        return header;
    }

    private Control BuildToolbar(INameScope nameScope)
    {
        var toolbar = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 22),
            LastChildFill = true
        };
        // Toolbar occupies row 1 of the workspace layout.
        Grid.SetRow(toolbar, 1);

        var filters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The filters dock right and are added before the summary. With LastChildFill, the summary
        // added last fills the remaining left space and is trimmed with an ellipsis when that
        // space is short.
        DockPanel.SetDock(filters, Dock.Right);

        var showEmpty = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        BindPath(showEmpty, ContentControl.ContentProperty, "ShowEmptyLabel");
        // TwoWay, so ticking the box writes ShowEmptyRows back to the view model.
        BindPath(showEmpty, ToggleButton.IsCheckedProperty, "ShowEmptyRows", BindingMode.TwoWay);
        showEmpty.Classes.Add("rememberChk");
        filters.Children.Add(showEmpty);

        var searchShell = new Border
        {
            Width = 260,
            VerticalAlignment = VerticalAlignment.Center
        };
        searchShell.Classes.Add("inputShell");
        var search = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        // TextBox.Text binds two-way by default, so typing updates SearchText without an explicit
        // mode.
        BindPath(search, TextBox.TextProperty, "SearchText");
        BindPath(search, TextBox.PlaceholderTextProperty, "SearchPlaceholder");
        search.Classes.Add("fieldInput");
        searchShell.Child = search;
        filters.Children.Add(searchShell);

        var sitePicker = new Grid
        {
            MinWidth = 200,
            VerticalAlignment = VerticalAlignment.Center
        };

        var toggleShell = new Border();
        toggleShell.Classes.Add("inputShell");
        var siteToggle = new Button
        {
            Name = "SitePickerToggle",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // Registered under the same name it carries, so it can be looked up from the view's name
        // scope.
        nameScope.Register("SitePickerToggle", siteToggle);
        siteToggle.Classes.Add("companyPickerToggle");
        // The button only runs the toggle command. Whether the popup is open follows
        // IsSitePickerOpen through the popup binding below.
        BindPath(siteToggle, Button.CommandProperty, "ToggleSitePickerCommand");
        siteToggle.Content = BuildPickerFace("SelectedSiteName", "companyPickerChevron");
        toggleShell.Child = siteToggle;
        sitePicker.Children.Add(toggleShell);

        var popup = new Popup
        {
            PlacementTarget = siteToggle,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = true,
            VerticalOffset = 4
        };
        // TwoWay, so a light dismiss (a click outside the popup) closes it and writes false back
        // to IsSitePickerOpen.
        BindPath(popup, Popup.IsOpenProperty, "IsSitePickerOpen", BindingMode.TwoWay);
        // Reuses the list builder shared with the transfer pickers, passing the toolbar's filter
        // text, item list and selection paths.
        var card = BuildPopupCard(BuildSiteList(
            "SiteFilterText",
            "FilteredSites",
            "SelectedSite",
            new FuncDataTemplate<SiteOption>((_, _) => BuildSitePickerItem())));
        // Fixed minimum width here, whereas the transfer pickers' cards track their toggle's
        // width.
        card.MinWidth = 200;
        popup.Child = card;
        sitePicker.Children.Add(popup);
        filters.Children.Add(sitePicker);

        toolbar.Children.Add(filters);

        var summary = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        BindPath(summary, TextBlock.TextProperty, "InventorySummary");
        toolbar.Children.Add(summary);

        return toolbar;
    }

    private Control BuildInventoryGrid(INameScope nameScope)
    {
        // Columns are declared by hand. The grid is editable overall, but only the template
        // quantity cells offer editors, because the text columns are read-only.
        var grid = new DataGrid
        {
            Name = "InventoryGrid",
            AutoGenerateColumns = false,
            IsReadOnly = false,
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            GridLinesVisibility = DataGridGridLinesVisibility.None
        };
        // This registered name is what OnAttachedToVisualTree and the layout persistence call look
        // up.
        nameScope.Register("InventoryGrid", grid);
        Grid.SetRow(grid, 2);
        grid.Classes.Add("catalogItemsGrid");
        BindPath(grid, DataGrid.ItemsSourceProperty, "Rows");
        BindPath(grid, DataGrid.SelectedItemProperty, "SelectedRow");
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Auto);
        // Vertical scrolling is turned off on the grid itself and left to the page's ScrollViewer
        // built in BuildWorkspace.
        ScrollViewer.SetVerticalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);

        // Each text column gets star width 1, so the three share leftover width equally; the last
        // argument is a floor, so the code column never shrinks below 80.
        grid.Columns.Add(BuildTextColumn("code", "CodeHeader", "Code", 80));
        grid.Columns.Add(BuildTextColumn("name", "NameHeader", "Name", 200));
        grid.Columns.Add(BuildTextColumn("site", "SiteHeader", "SiteName", 140));

        // The quantity header is a right-aligned TextBlock rather than a plain bound header, so it
        // sits over the right-aligned numbers in its cells.
        var qtyHeader = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFF1F1F9)
        };
        // Uses the view itself as the source and steps through DataContext, so the header text
        // follows the view's model wherever the header is hosted.
        qtyHeader.Bind(TextBlock.TextProperty, new Binding("DataContext.QuantityHeader") { Source = this });
        // Fixed starting width of 200 with a floor of 160. Each cell gets a fresh layered quantity
        // control from BuildInventoryQtyCell.
        var qtyColumn = new DataGridTemplateColumn
        {
            Tag = "qty",
            Width = new DataGridLength(200),
            MinWidth = 160,
            CanUserResize = true,
            Header = qtyHeader,
            CellTemplate = new FuncDataTemplate<InventoryGridRow>((_, _) => BuildInventoryQtyCell())
        };
        grid.Columns.Add(qtyColumn);

        // Each cell builds a transfer button whose command and texts reach the view's model
        // through the InventoryView ancestor, while its visibility follows the row.
        var actionColumn = new DataGridTemplateColumn
        {
            Tag = "action",
            Width = new DataGridLength(132),
            MinWidth = 100,
            CanUserResize = true,
            CanUserReorder = false,
            CellTemplate = new FuncDataTemplate<InventoryGridRow>((_, _) => (Control)InventoryViewBuilders.CreateTransferButton(null!))
        };
        BindHeader(actionColumn, "ActionHeader");
        grid.Columns.Add(actionColumn);

        return grid;
    }

    /// <summary>
    /// The tag passed in is stored on the column. The value binds to the row by valuePath, and the
    /// header binds to the view's model through BindHeader.
    /// </summary>
    private DataGridTextColumn BuildTextColumn(string tag, string headerPath, string valuePath, double minWidth)
    {
        var column = new DataGridTextColumn
        {
            Tag = tag,
            Binding = new Binding(valuePath),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = minWidth,
            IsReadOnly = true
        };
        BindHeader(column, headerPath);
        return column;
    }

    private void BindHeader(DataGridColumn column, string path)
    {
        // Same approach as the quantity header: the view is the source, so the path must start
        // with DataContext to reach the model.
        column.Bind(DataGridColumn.HeaderProperty, new Binding("DataContext." + path) { Source = this });
    }

    private Control BuildSitesOverlay()
    {
        // Covers the whole root above the workspace through ZIndex 50. It shows only while
        // IsSitesOverlayOpen is true, and the close command is what turns it off.
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x99000000),
            ZIndex = 50
        };
        BindPath(overlay, Visual.IsVisibleProperty, "IsSitesOverlayOpen");

        var dialog = new Border
        {
            MaxWidth = 760,
            Margin = new Thickness(24),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        BindResource(dialog, Border.BackgroundProperty, "AppFieldBgBrush");
        BindResource(dialog, Border.BorderBrushProperty, "AppCardBorderBrush");

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 14
        };

        // With LastChildFill false, the close button docks right and the badge docks left without
        // either stretching across the bar.
        var titleBar = new DockPanel
        {
            LastChildFill = false,
            VerticalAlignment = VerticalAlignment.Center
        };

        var closeButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(closeButton, Dock.Right);
        BindPath(closeButton, Button.CommandProperty, "CloseSitesCommand");
        closeButton.Classes.Add("modalCloseIconButton");
        // The icon-only button takes its tooltip and its accessible name from the same CloseLabel
        // text.
        BindPath(closeButton, ToolTip.TipProperty, "CloseLabel");
        BindPath(closeButton, AutomationProperties.NameProperty, "CloseLabel");
        closeButton.Content = new MaterialIcon { Kind = MaterialIconKind.Close };
        titleBar.Children.Add(closeButton);

        // The badge title is read through the nested SitesViewModel. True centres the label
        // vertically beside its dot.
        var badge = BuildBadge("SitesViewModel.Title", true);
        DockPanel.SetDock(badge, Dock.Left);
        badge.VerticalAlignment = VerticalAlignment.Center;
        titleBar.Children.Add(badge);
        body.Children.Add(titleBar);

        var sitesView = new CatalogSitesView { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(sitesView, 1);
        // The embedded sites view gets SitesViewModel as its own DataContext, so its internal
        // bindings resolve against that model, not this screen's.
        BindPath(sitesView, DataContextProperty, "SitesViewModel");
        body.Children.Add(sitesView);

        dialog.Child = body;
        overlay.Child = dialog;
        return overlay;
    }

    private Control BuildTransferOverlay(INameScope nameScope)
    {
        // The transfer dialog overlay uses the same ZIndex as the sites overlay, and its
        // visibility follows IsTransferOpen.
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x99000000),
            ZIndex = 50
        };
        BindPath(overlay, Visual.IsVisibleProperty, "IsTransferOpen");

        var dialog = new Border
        {
            MinWidth = 600,
            MaxWidth = 920,
            Margin = new Thickness(24),
            Padding = new Thickness(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        BindResource(dialog, Border.BackgroundProperty, "AppFieldBgBrush");
        BindResource(dialog, Border.BorderBrushProperty, "AppCardBorderBrush");

        var body = new StackPanel
        {
            Spacing = 18,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        BindPath(title, TextBlock.TextProperty, "TransferTitle");
        BindResource(title, TextBlock.FontSizeProperty, "AppFontSizeModalTitle");
        BindResource(title, TextBlock.ForegroundProperty, "AppHeadingBrush");
        body.Children.Add(title);

        var description = new TextBlock();
        BindPath(description, TextBlock.TextProperty, "TransferDescription");
        description.Classes.Add("bodyGrey");
        BindResource(description, TextBlock.FontSizeProperty, "AppFontSizeLink");
        // The description line is shown only when HasTransferDescription is true.
        BindPath(description, Visual.IsVisibleProperty, "HasTransferDescription");
        body.Children.Add(description);

        var fields = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The source-site picker. Its toggle name, command, open flag, filter, item list and
        // selection all bind to the TransferFrom paths.
        fields.Children.Add(BuildTransferPicker(
            nameScope,
            "TransferFromPickerToggle",
            "TransferFromLabel",
            "ToggleTransferFromPickerCommand",
            "TransferFromName",
            "IsTransferFromPickerOpen",
            "TransferFromFilterText",
            "TransferFromSites",
            "TransferFromSite",
            new FuncDataTemplate<SiteOption>((_, _) => BuildSitePickerItem())));

        // The destination picker uses the same builder with TransferTo paths and a different
        // toggle name, because both toggles share one name scope.
        fields.Children.Add(BuildTransferPicker(
            nameScope,
            "TransferToPickerToggle",
            "TransferToLabel",
            "ToggleTransferToPickerCommand",
            "TransferToName",
            "IsTransferToPickerOpen",
            "TransferToFilterText",
            "TransferToSites",
            "TransferToSite",
            new FuncDataTemplate<SiteOption>((_, _) => BuildSitePickerItem())));

        var quantityField = new StackPanel { Spacing = 6 };
        quantityField.Children.Add(BuildFieldLabel("QuantityHeader"));

        var quantityRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };

        var quantityShell = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 40
        };
        Grid.SetColumn(quantityShell, 0);
        quantityShell.Classes.Add("inputShell");
        // The control rejects values below 0.0001 or above 999999, so zero and negative amounts
        // cannot be entered here. N2 shows two decimals, so 1.5 reads 1.50. With the spinner and
        // spin disabled, the value changes only by typing.
        var quantity = new NumericUpDown
        {
            Minimum = 0.0001m,
            Maximum = 999999m,
            FormatString = "N2",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            ShowButtonSpinner = false,
            AllowSpin = false
        };
        BindPath(quantity, NumericUpDown.ValueProperty, "TransferQuantity");
        quantityShell.Child = quantity;
        quantityRow.Children.Add(quantityShell);

        var unit = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(unit, 1);
        // The unit comes from the grid's currently selected row and is hidden when that unit is
        // null or empty.
        BindPath(unit, TextBlock.TextProperty, "SelectedRow.Unit");
        unit.Classes.Add("bodyGrey");
        BindResource(unit, TextBlock.FontSizeProperty, "AppFontSizeLink");
        unit.Bind(Visual.IsVisibleProperty, new Binding("SelectedRow.Unit") { Converter = StringConverters.IsNotNullOrEmpty });
        quantityRow.Children.Add(unit);

        quantityField.Children.Add(quantityRow);
        fields.Children.Add(quantityField);
        body.Children.Add(fields);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // Cancel and Confirm only invoke commands; the dialog closes only when the model changes
        // IsTransferOpen.
        var cancel = new Button { MinWidth = 100 };
        BindPath(cancel, ContentControl.ContentProperty, "CancelLabel");
        BindPath(cancel, Button.CommandProperty, "CancelTransferCommand");
        cancel.Classes.Add("secondaryOutlineButton");
        actions.Children.Add(cancel);

        var confirm = new Button();
        BindPath(confirm, ContentControl.ContentProperty, "ConfirmTransferLabel");
        BindPath(confirm, Button.CommandProperty, "ConfirmTransferCommand");
        confirm.Classes.Add("primaryButton");
        actions.Children.Add(confirm);

        body.Children.Add(actions);

        dialog.Child = body;
        overlay.Child = dialog;
        return overlay;
    }

    /// <summary>
    /// Builds one labelled site dropdown: a toggle button showing the selected name, plus a popup
    /// holding the filter box and site list. Every piece binds to the paths passed in, so the same
    /// builder serves both the From and To fields.
    /// </summary>
    private Control BuildTransferPicker(
        INameScope nameScope,
        string toggleName,
        string labelPath,
        string commandPath,
        string selectedNamePath,
        string isOpenPath,
        string filterPath,
        string itemsPath,
        string selectedPath,
        IDataTemplate itemTemplate)
    {
        var field = new StackPanel { Spacing = 6 };
        field.Children.Add(BuildFieldLabel(labelPath));

        var shell = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 40
        };
        shell.Classes.Add("inputShell");

        var picker = new Grid();

        var toggle = new Button
        {
            Name = toggleName,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // Registration by the given name means the two calls must pass distinct toggle names, or
        // the scope would reject the second one.
        nameScope.Register(toggleName, toggle);
        toggle.Classes.Add("workspaceFieldDropdown");
        BindPath(toggle, Button.CommandProperty, commandPath);
        toggle.Content = BuildPickerFace(selectedNamePath, "workspaceFieldDropdownGlyph");
        picker.Children.Add(toggle);

        var popup = new Popup
        {
            PlacementTarget = toggle,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = true,
            VerticalOffset = 4
        };
        // TwoWay, so light dismiss writes the closed state back to the model's flag for this
        // picker.
        BindPath(popup, Popup.IsOpenProperty, isOpenPath, BindingMode.TwoWay);
        var card = BuildPopupCard(BuildSiteList(filterPath, itemsPath, selectedPath, itemTemplate));
        // The card's minimum width tracks the toggle's laid-out width, so the dropdown opens at
        // least as wide as its field.
        card.Bind(Layoutable.MinWidthProperty, new Binding("Bounds.Width") { Source = toggle });
        popup.Child = card;
        picker.Children.Add(popup);

        shell.Child = picker;
        field.Children.Add(shell);
        return field;
    }

    /// <summary>
    /// Label text binds to the given path, with colour and size taken from theme resources.
    /// </summary>
    private static TextBlock BuildFieldLabel(string textPath)
    {
        var label = new TextBlock();
        BindPath(label, TextBlock.TextProperty, textPath);
        BindResource(label, TextBlock.ForegroundProperty, "AppLabelBrush");
        BindResource(label, TextBlock.FontSizeProperty, "AppFontSizeLink");
        return label;
    }

    /// <summary>
    /// The selected name sits in the star column and is trimmed with an ellipsis. The chevron sits
    /// in the Auto column, with its geometry, size and fill from resources. The glyph class lets
    /// toolbar and dialog styles target the chevron separately.
    /// </summary>
    private static Control BuildPickerFace(string selectedNamePath, string glyphClass)
    {
        var face = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var selectedName = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(selectedName, 0);
        BindPath(selectedName, TextBlock.TextProperty, selectedNamePath);
        BindResource(selectedName, TextBlock.ForegroundProperty, "AppFieldTextBrush");
        face.Children.Add(selectedName);

        var glyph = new Path
        {
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(glyph, 1);
        glyph.Classes.Add(glyphClass);
        BindResource(glyph, Layoutable.WidthProperty, "AppIconSizeFieldChevron");
        BindResource(glyph, Layoutable.HeightProperty, "AppIconSizeFieldChevronHeight");
        BindResource(glyph, Path.DataProperty, "AppComboBoxDropGlyph");
        BindResource(glyph, Shape.FillProperty, "AppFieldTextBrush");
        face.Children.Add(glyph);

        return face;
    }

    /// <summary>
    /// Caps the dropdown at 320 by 360 and draws it with a border and a parsed drop shadow; colours
    /// come from theme resources.
    /// </summary>
    private static Border BuildPopupCard(Control content)
    {
        var card = new Border
        {
            MaxWidth = 320,
            MaxHeight = 360,
            CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #28000000"),
            Child = content
        };
        BindResource(card, Border.BackgroundProperty, "AppFieldBgBrush");
        BindResource(card, Border.BorderBrushProperty, "AppCardBorderBrush");
        return card;
    }

    /// <summary>
    /// The filter box binds two-way to the given filter path, but its placeholder always reads
    /// SiteFilterPlaceholder whichever picker uses it. The list is capped at 260 high so it scrolls
    /// inside the card.
    /// </summary>
    private static Control BuildSiteList(string filterPath, string itemsPath, string selectedPath, IDataTemplate itemTemplate)
    {
        var panel = new StackPanel { Spacing = 0 };

        var filter = new TextBox { Padding = new Thickness(12, 10, 12, 10) };
        filter.Classes.Add("fieldInput");
        BindPath(filter, TextBox.TextProperty, filterPath, BindingMode.TwoWay);
        BindPath(filter, TextBox.PlaceholderTextProperty, "SiteFilterPlaceholder");
        panel.Children.Add(filter);

        var separator = new Border { Height = 1 };
        BindResource(separator, Border.BackgroundProperty, "AppCardBorderBrush");
        panel.Children.Add(separator);

        var list = new ListBox
        {
            MaxHeight = 260,
            ItemTemplate = itemTemplate
        };
        list.Classes.Add("companyPickerList");
        BindPath(list, ItemsControl.ItemsSourceProperty, itemsPath);
        // TwoWay, so picking an entry writes the chosen site back to the model.
        BindPath(list, SelectingItemsControl.SelectedItemProperty, selectedPath, BindingMode.TwoWay);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        panel.Children.Add(list);

        return panel;
    }

    private static Border BuildBadge(string textPath, bool centreText)
    {
        // A corner radius of 999 keeps both ends fully rounded at any realistic badge height.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1)
        };
        BindResource(badge, Border.BackgroundProperty, "AppBadgeBgBrush");
        BindResource(badge, Border.BorderBrushProperty, "AppBadgeBorderBrush");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(dot, Shape.FillProperty, "AppBadgeDotBrush");
        content.Children.Add(dot);

        var label = new TextBlock();
        BindPath(label, TextBlock.TextProperty, textPath);
        label.Classes.Add("labelCaps");
        BindResource(label, TextBlock.ForegroundProperty, "AppBadgeLabelBrush");
        if (centreText)
        {
            label.VerticalAlignment = VerticalAlignment.Center;
        }
        content.Children.Add(label);

        badge.Child = content;
        return badge;
    }

    /// <summary>
    /// Binds relative to the target's DataContext. Default mode defers to the property's own
    /// default binding mode.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
    {
        target.Bind(property, new Binding(path) { Mode = mode });
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable means the value updates when the resource changes. It
        // resolves through the target's ancestors once the target is in the tree, not at build
        // time.
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// On focus, all text is selected so typing replaces it. Empty text or the text "0" is left
    /// alone. The select is posted at Input priority so it runs after the current focus handling
    /// has finished.
    /// </summary>
    private void InventoryQtyTextBox_GotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not TextBox tb
            || string.IsNullOrEmpty(tb.Text)
            || tb.Text == "0")
        {
            return;
        }

        Dispatcher.UIThread.Post(tb.SelectAll, DispatcherPriority.Input);
    }

    /// <summary>
    /// Focuses the first row whose quantity box is realized and visible, walking vm.Rows in order.
    /// TryFocus is posted twice, at Input and then Background priority, so if no box exists on the
    /// first attempt the second attempt can still find one.
    /// </summary>
    private void FocusInventoryQtyEntry()
    {
        void TryFocus()
        {
            if (DataContext is not InventoryViewModel vm)
            {
                return;
            }

            // The first row with a quantity box takes focus; its text is selected unless it is
            // empty or "0".
            foreach (object? raw in vm.Rows)
            {
                if (raw is not InventoryGridRow row)
                {
                    continue;
                }

                // Null for rows whose cells are not realized or whose quantity shows read-only;
                // such rows are skipped.
                Control? ctl             = FindQuantityFocusControlForRow(row);
                TextBox? inventoryQtyBox = ctl as TextBox;

                if (inventoryQtyBox is null)
                {
                    continue;
                }

                inventoryQtyBox.Focus();

                if (!string.IsNullOrEmpty(inventoryQtyBox.Text) && inventoryQtyBox.Text != "0")
                {
                    Dispatcher.UIThread.Post(inventoryQtyBox.SelectAll, DispatcherPriority.Input);
                }

                break;
            }
        }

        Dispatcher.UIThread.Post(TryFocus, DispatcherPriority.Input);
        Dispatcher.UIThread.Post(TryFocus, DispatcherPriority.Background);
    }

    /// <summary>
    /// Stacks three layers in one Panel: a read-only number and unit, an editor for DeltaQuantity
    /// and an editor for Quantity. Each layer's visibility binds to its own flag on the row
    /// (IsQuantityReadOnly, IsDeltaEditable, IsQuantityEditable), so the row model decides which
    /// one shows.
    /// </summary>
    private Control BuildInventoryQtyCell()
    {
        // The star column holds the number and the fixed 56-wide column holds the unit, the same
        // split as the edit shells, so numbers line up across rows.
        var readOnlyGrid = new Grid
        {
            ColumnDefinitions   = new ColumnDefinitions("*,56"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Center
        };
        readOnlyGrid.Bind(IsVisibleProperty, new Binding("IsQuantityReadOnly"));
        readOnlyGrid.Bind(MarginProperty, readOnlyGrid.GetResourceObservable("AppInventoryQtyCellReadOnlyMargin"));

        var quantityText = new TextBlock
        {
            VerticalAlignment   = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment       = TextAlignment.Right
        };
        Grid.SetColumn(quantityText, 0);
        // Formatted with N2, so 12.5 displays as 12.50.
        quantityText.Bind(TextBlock.TextProperty, new Binding("Quantity") { StringFormat = "N2" });
        quantityText.Bind(TextBlock.ForegroundProperty, quantityText.GetResourceObservable("AppFieldTextBrush"));

        readOnlyGrid.Children.Add(quantityText);
        readOnlyGrid.Children.Add(CreateUnitLabel());

        var root = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Stretch
        };
        root.Children.Add(readOnlyGrid);
        root.Children.Add(CreateQtyEditShell("IsDeltaEditable", "DeltaQuantity"));
        root.Children.Add(CreateQtyEditShell("IsQuantityEditable", "Quantity"));

        return root;
    }

    /// <summary>
    /// Builds one editable quantity layer, shown when visibilityPath is true and editing the row
    /// property named by quantityPath.
    /// </summary>
    private Border CreateQtyEditShell(string visibilityPath, string quantityPath)
    {
        var shell = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Stretch
        };
        shell.Classes.Add("inventoryQtyCellShell");
        shell.Bind(IsVisibleProperty, new Binding(visibilityPath));

        var grid = new Grid
        {
            ColumnDefinitions   = new ColumnDefinitions("*,56"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Stretch
        };
        shell.Child = grid;

        var qtyBox = new TextBox
        {
            HorizontalAlignment        = HorizontalAlignment.Stretch,
            VerticalAlignment          = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            TextAlignment              = TextAlignment.Right,
            VerticalContentAlignment   = VerticalAlignment.Center
        };
        Grid.SetColumn(qtyBox, 0);
        qtyBox.Classes.Add("inventoryQtyCellTextBox");
        // Selects existing non-zero text when the box gains focus, so a new entry overwrites it.
        qtyBox.GotFocus += InventoryQtyTextBox_GotFocus;
        // With the LostFocus trigger, the row value updates only when the box loses focus, not on
        // each keystroke. The converter is looked up from the resource added in
        // InitializeComponent; if the lookup fails, the "as" cast leaves the binding without a
        // converter.
        qtyBox.Bind(TextBox.TextProperty, new Binding(quantityPath)
        {
            Mode                = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
            Converter           = this.FindResource("InventoryQtyDecimalConverter") as IValueConverter
        });

        grid.Children.Add(qtyBox);
        grid.Children.Add(CreateUnitLabel());

        return shell;
    }

    /// <summary>
    /// Walks every TextBox under the grid. IsEffectivelyVisible skips the hidden edit layer in the
    /// same cell, and the row is matched by DataContext equality. Returns null when the grid is
    /// detached or no box matches.
    /// </summary>
    private Control? FindQuantityFocusControlForRow(InventoryGridRow row) =>
        _inventoryGrid?.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(t => t.Classes.Contains("inventoryQtyCellTextBox") && t.IsEffectivelyVisible && t.DataContext == row);

    /// <summary>One line per site in the site pickers (toolbar filter and transfer fields).</summary>
    private static Control BuildSitePickerItem()
    {
        // Each entry shows the item's Display text, trimmed with an ellipsis to fit the card
        // width.
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Display"));
        return name;
    }

    private static TextBlock CreateUnitLabel()
    {
        // The unit sits in column 1 of the cell's two-column grid and is hidden when Unit is null
        // or empty.
        var unitText = new TextBlock
        {
            VerticalAlignment   = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(unitText, 1);
        unitText.Bind(TextBlock.TextProperty, new Binding("Unit"));
        unitText.Bind(TextBlock.ForegroundProperty, unitText.GetResourceObservable("AppBodyBrush"));
        unitText.Bind(IsVisibleProperty, new Binding("Unit") { Converter = StringConverters.IsNotNullOrEmpty });

        return unitText;
    }

    /// <summary>
    /// Holds a grid and forwards it to the same selected-row repaint helper; grid must be set
    /// before ApplySelectionChrome is called.
    /// </summary>
    private sealed class SelectionChromeHandler
    {
        public DataGrid grid;

        internal void ApplySelectionChrome()
        {
            WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
        }
    }

    /// <summary>
    /// Static factories that each return a new control or converter as object.
    /// </summary>
    private static class InventoryViewBuilders
    {
        // Binds to a member of the view's own DataContext, found as the cell's InventoryView ancestor.
        private static Binding CreateRootBinding(IServiceProvider serviceProvider, string path)
        {
            // The source is the view itself, so the path must step through its
            // DataContext to reach the screen's model.
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(InventoryView) }
            };
        }

        /// <summary>
        /// Content, command and tooltip come from the screen's model through the InventoryView
        /// ancestor, while visibility binds to the row's IsTransferable, so non-transferable rows
        /// show an empty action cell.
        /// </summary>
        public static object CreateTransferButton(IServiceProvider serviceProvider)
        {
            var button = new Button();

            button.Bind(ContentControl.ContentProperty, CreateRootBinding(serviceProvider, "TransferButtonText"));
            button.Bind(Button.CommandProperty, CreateRootBinding(serviceProvider, "TransferItemCommand"));
            // A path-less Binding binds to the cell's DataContext itself, so the command receives
            // the InventoryGridRow of that cell as its parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(ToolTip.TipProperty, CreateRootBinding(serviceProvider, "TransferToolTip"));

            button.Classes.Add("defaultOutlineButton");
            button.Classes.Add("invGridTransferCell");
            button.Padding = new Thickness(8, 6, 8, 6);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;

            button.Bind(Visual.IsVisibleProperty, new Binding("IsTransferable"));

            return button;
        }

        /// <summary>
        /// Both status factories return an identical, newly built text block bound to the row's
        /// StatusText.
        /// </summary>
        public static object CreateStatusTextBlock(IServiceProvider serviceProvider)
        {
            return BuildStatusTextBlock();
        }

        public static object CreateStatusTextBlockAlt(IServiceProvider serviceProvider)
        {
            return BuildStatusTextBlock();
        }

        private static TextBlock BuildStatusTextBlock()
        {
            // Medium weight with ellipsis trimming, bound to StatusText on the row in its
            // DataContext.
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            textBlock.FontWeight = FontWeight.Medium;
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            return textBlock;
        }

        /// <summary>
        /// Returns a new converter instance on each call. InitializeComponent stores one under
        /// InventoryQtyDecimalConverter for all quantity editors.
        /// </summary>
        public static object BuildQtyConverter(IServiceProvider serviceProvider)
        {
            return new InventoryQtyDecimalConverter();
        }

        public static object BuildQtyTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Binds Quantity with no string format, unlike the N2 text in BuildInventoryQtyCell.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Quantity"));
            return textBlock;
        }
    }
}
