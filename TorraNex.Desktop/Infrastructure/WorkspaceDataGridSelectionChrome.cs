using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace TorraNex.Desktop.Infrastructure;

/// <summary>Keeps the text of selected workspace grid rows in the theme's field text colour.</summary>
public static class WorkspaceDataGridSelectionChrome
{
    /// <summary>
    /// Runs on every layout pass, so it only sets a value that changed. SetCurrentValue leaves styles
    /// and bindings in place; a brush that is not a solid colour is not applied.
    /// </summary>
    public static void ApplyFieldTextForegroundForSelectedRows(DataGrid grid)
    {
        if (!grid.TryFindResource("AppFieldTextBrush", grid.ActualThemeVariant, out var found) || found is not ISolidColorBrush brush)
            return;
        foreach (var row in grid.GetVisualDescendants().OfType<DataGridRow>())
        {
            if (row.DataContext is not null && grid.SelectedItems.Contains(row.DataContext))
            {
                if (!Equals(row.GetValue(TextElement.ForegroundProperty), brush))
                    row.SetCurrentValue(TextElement.ForegroundProperty, brush);
            }
            else if (row.IsSet(TextElement.ForegroundProperty))
                row.ClearValue(TextElement.ForegroundProperty);
        }
    }
}
