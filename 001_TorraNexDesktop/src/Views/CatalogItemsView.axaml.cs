using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TorraNex.Desktop.Infrastructure;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Desktop.Views;

public partial class CatalogItemsView : UserControl
{
    public CatalogItemsView()
    {
        InitializeComponent();
        // The actions header text comes from the view model, so it must be set again whenever the
        // DataContext is replaced.
        DataContextChanged += (_, _) =>
        {
            ApplyLocalizedCatalogChrome();
        };
        Loaded += OnCatalogItemsLoaded;
        // Subscriptions to the grid's events are tied to visual-tree attach and detach so that a
        // view leaving the tree holds no handlers, and a re-attached view subscribes again exactly
        // once.
        AttachedToVisualTree += OnCatalogItemsAttachedToVisualTree;
        DetachedFromVisualTree += OnCatalogItemsDetachedFromVisualTree;
        // The layout key carries a version suffix, so changing the key starts from a fresh saved
        // layout instead of applying a stored one.
        DataGridLayoutPersistence.AttachByName(this, "ItemsGrid", "catalog-items-v6");
    }

    private void OnCatalogItemsAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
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

    private void OnItemsGridSelectionChangedForTextChrome(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;
        // Selection events can fire before row presenter chrome is updated.
        // Re-apply on Render and Loaded passes to make chrome format change deterministic.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid),
            Avalonia.Threading.DispatcherPriority.Render);
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// This runs on every layout pass, so the recolouring it calls must stay cheap and must not
    /// itself change the layout.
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

    private void ApplyLocalizedCatalogChrome()
    {
        if (ItemsGrid is null || DataContext is not CatalogItemsViewModel vm)
            return;
        foreach (var col in ItemsGrid.Columns)
        {
            // Only the first template column tagged "actions" gets the localized header; other
            // columns keep their XAML headers.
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
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (sender is not DataGrid)
            return;
        if (DataContext is not CatalogItemsViewModel vm)
            return;
        if (e.Source is not Control src)
            return;
        // A press inside a button in a row performs that button's action and does not open the
        // item for editing.
        if (src.FindAncestorOfType<Button>() is not null)
            return;

        DataGridRow? row = src.FindAncestorOfType<DataGridRow>();
        // Presses outside a data row, such as on headers or empty space, have no row with a
        // CatalogItemGridRow context and are ignored.
        if (row?.DataContext is not CatalogItemGridRow catRow)
            return;
        vm.BeginEditItemFromGrid(catRow);
    }
}
