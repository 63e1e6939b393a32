/*
 * Sets up the users page: the constructor loads the XAML, logs a debug entry, hooks layout
 * persistence to the "UsersGrid" grid under the "users" key and subscribes to visual-tree attach
 * and detach. While the view is attached, the grid's selection and layout events call
 * WorkspaceDataGridSelectionChrome to restyle the text of selected rows. Detaching drops those
 * handlers and the cached grid reference.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TorraNex.Desktop.Infrastructure;

namespace TorraNex.Desktop.Views;

public partial class UsersView : UserControl
{
    private DataGrid? _usersGrid;

    public UsersView()
    {
        InitializeComponent();
        AgentDebugLog.Write("H1", nameof(UsersView), "ctor_chrome_wire_status", new { gridReady = true, pageChrome = nameof(InventoryView) });
        // Runs after InitializeComponent, so the named grid has already been loaded from XAML.
        DataGridLayoutPersistence.AttachByName(this, "UsersGrid", "users");
        AttachedToVisualTree += OnUsersViewAttachedToVisualTree;
        DetachedFromVisualTree += OnUsersViewDetachedFromVisualTree;
    }

    private void OnUsersViewAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The grid is looked up again on every attach; if it is not found, no handlers are added.
        _usersGrid = this.FindControl<DataGrid>("UsersGrid");
        AgentDebugLog.Write("H1", nameof(UsersView), "attached_visual_tree", new { gridFound = _usersGrid != null });
        if (_usersGrid == null)
            return;
        // Removing each handler before adding it keeps at most one subscription per handler.
        _usersGrid.SelectionChanged -= OnUsersGridSelectionChangedForTextChrome;
        _usersGrid.SelectionChanged += OnUsersGridSelectionChangedForTextChrome;
        _usersGrid.LayoutUpdated -= OnUsersGridLayoutUpdatedForTextChrome;
        _usersGrid.LayoutUpdated += OnUsersGridLayoutUpdatedForTextChrome;
    }

    private void OnUsersViewDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_usersGrid != null)
        {
            _usersGrid.SelectionChanged -= OnUsersGridSelectionChangedForTextChrome;
            _usersGrid.LayoutUpdated -= OnUsersGridLayoutUpdatedForTextChrome;
        }

        // Cleared so that the next attach finds the grid again.
        _usersGrid = null;
    }

    private void OnUsersGridSelectionChangedForTextChrome(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;
        // Posted twice, at Render and then at Loaded priority, so the styling runs again after
        // queued dispatcher work rather than only inside the selection event.
        Dispatcher.UIThread.Post(() => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid), DispatcherPriority.Render);
        Dispatcher.UIThread.Post(() => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Runs synchronously on every layout pass of the grid.
    /// </summary>
    private static void OnUsersGridLayoutUpdatedForTextChrome(object? sender, EventArgs e)
    {
        if (sender is DataGrid grid)
            WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
