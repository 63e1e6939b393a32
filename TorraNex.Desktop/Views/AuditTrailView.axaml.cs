/*
 * Avalonia code-behind for the audit trail view: it loads its XAML, attaches a layout persistence
 * helper to the grid named "AuditGrid" under the key "audit-trail", and reapplies selected-row
 * text foreground while the view is in the visual tree. Grid handlers are added on attach and
 * removed on detach.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TorraNex.Desktop.Infrastructure;

namespace TorraNex.Desktop.Views;

public partial class AuditTrailView : UserControl
{
    private DataGrid? _auditGrid;

    public AuditTrailView()
    {
        InitializeComponent();
        DataGridLayoutPersistence.AttachByName(this, "AuditGrid", "audit-trail");

        AttachedToVisualTree += OnAuditTrailAttachedToVisualTree;
        DetachedFromVisualTree += OnAuditTrailDetachedFromVisualTree;
    }

    private void OnAuditTrailAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // If no control named "AuditGrid" is found, no grid handlers are attached.
        _auditGrid = this.FindControl<DataGrid>("AuditGrid");
        if (_auditGrid is null)
        {
            return;
        }

        _auditGrid.SelectionChanged += OnAuditGridSelectionChanged;
        _auditGrid.LayoutUpdated += OnAuditGridLayoutUpdated;
    }

    private void OnAuditTrailDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_auditGrid is not null)
        {
            _auditGrid.SelectionChanged -= OnAuditGridSelectionChanged;
            _auditGrid.LayoutUpdated -= OnAuditGridLayoutUpdated;
        }

        // Cleared so the next attach looks the grid up again.
        _auditGrid = null;
    }

    private void OnAuditGridSelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid)
        {
            return;
        }

        // Queued twice, at Render and at Loaded priority, so the foreground is set again after
        // this handler returns, once at each priority.
        Dispatcher.UIThread.Post(
            () => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid),
            DispatcherPriority.Render);

        Dispatcher.UIThread.Post(
            () => WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid),
            DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Runs on every layout pass of the grid, so the foreground is set again after each re-layout.
    /// </summary>
    private static void OnAuditGridLayoutUpdated(object? sender, System.EventArgs e)
    {
        if (sender is DataGrid grid)
        {
            WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
