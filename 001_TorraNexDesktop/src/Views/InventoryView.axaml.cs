using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Interactivity;

namespace TorraNex.Desktop.Views;

public partial class InventoryView : UserControl
{
    /// <summary>
    /// Set while attached to the visual tree and cleared on detach; null whenever the grid was not
    /// found.
    /// </summary>
    private DataGrid? _inventoryGrid;

    public InventoryView()
    {
        InitializeComponent();

        // Column layout is stored under this key; changing it drops layouts saved earlier.
        TorraNex.Desktop.Infrastructure.DataGridLayoutPersistence.AttachByName(this, "InventoryGrid", "inventory-v6");

        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _inventoryGrid = this.FindControl<DataGrid>("InventoryGrid");
        if (_inventoryGrid is null)
            return;

        // Unsubscribing before subscribing keeps one handler per event when the view is attached
        // again after a detach.
        _inventoryGrid.LayoutUpdated -= OnInventoryGridLayoutUpdated;
        _inventoryGrid.LayoutUpdated += OnInventoryGridLayoutUpdated;

        _inventoryGrid.SelectionChanged -= OnInventoryGridSelectionChanged;
        _inventoryGrid.SelectionChanged += OnInventoryGridSelectionChanged;
    }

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
    /// <see cref="TorraNex.Desktop.Infrastructure.WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows"/>
    /// must SetCurrentValue (not SetValue) on TextElement.Foreground guarded by Is&lt;ISolidColorBrush&gt;.
    /// </summary>
    private void OnInventoryGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;
        // Posted twice: the Render pass recolours selected rows before the next paint, and the
        // Loaded pass runs again after that render so the first painted frame keeps the colours.
        Dispatcher.UIThread.Post(() => TorraNex.Desktop.Infrastructure.WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid), DispatcherPriority.Render);
        Dispatcher.UIThread.Post(() => TorraNex.Desktop.Infrastructure.WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid), DispatcherPriority.Loaded);
    }

    private static void OnInventoryGridLayoutUpdated(object? sender, EventArgs e)
    {
        if (sender is not DataGrid grid)
            return;

        // LayoutUpdated fires after every layout pass, so this scan of all visual descendants runs
        // often and must stay cheap and idempotent.
        foreach (var tb in grid.GetVisualDescendants().OfType<TextBox>().Where(t => t.Classes.Contains("inventoryQtyCellTextBox")))
        {
            // Template re-apply can reintroduce focus chrome; run flattening on each arrange.
            FlattenInventoryQtyTextBox(tb);
        }

        // Transient-safe field text paint pass
        TorraNex.Desktop.Infrastructure.WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
    }

    /// <summary>
    /// Remove Simple/global focus border, pseudo-class paint, and rounded caps that can paint as tall vertical bars.
    /// </summary>
    private static void FlattenInventoryQtyTextBox(TextBox tb)
    {
        tb.BorderThickness = new Avalonia.Thickness(0);
        tb.Background = Avalonia.Media.Brushes.Transparent;
        tb.BorderBrush = Avalonia.Media.Brushes.Transparent;

        // Forces the template to exist so its inner borders are reachable; without it a box not
        // yet templated would keep its focus border until a later pass.
        tb.ApplyTemplate();
        // Setting only the TextBox's own properties would leave template borders that still paint
        // focus chrome.
        foreach (var border in tb.GetVisualDescendants().OfType<Border>())
        {
            border.BorderThickness = new Avalonia.Thickness(0);
            border.Background = Avalonia.Media.Brushes.Transparent;
            border.BorderBrush = Avalonia.Media.Brushes.Transparent;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
