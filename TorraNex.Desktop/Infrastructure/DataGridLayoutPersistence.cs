using System.Text.Json;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using TorraNex.Desktop.Services;

namespace TorraNex.Desktop.Infrastructure;

/// <summary>
/// Saves a grid's column order and widths under <see cref="PreferenceKeys.DataGridLayout"/> and puts
/// them back when the grid is built again. Columns are matched by their Tag.
/// </summary>
public static class DataGridLayoutPersistence
{
    private sealed record ColumnLayout(string Tag, int DisplayIndex, double Width, DataGridLengthUnitType Unit);

    /// <summary>Finds the named grid among the view's logical descendants (markup and code-built views alike).</summary>
    public static void AttachByName(Control view, string gridName, string layoutId)
    {
        var grid = view.GetLogicalDescendants().OfType<DataGrid>().FirstOrDefault(g => g.Name == gridName);
        if (grid is not null)
            Attach(grid, layoutId);
    }

    /// <summary>Restores the saved layout now; saves after a column is moved or its header released (the end of a resize).</summary>
    public static void Attach(DataGrid grid, string layoutId)
    {
        var prefs = App.Services.GetRequiredService<PreferencesService>();
        var key = PreferenceKeys.DataGridLayout(layoutId);
        Restore(grid, prefs.Get(key));

        void Save() => prefs.Set(key, JsonSerializer.Serialize(grid.Columns
            .Where(c => c.Tag is string)
            .Select(c => new ColumnLayout((string)c.Tag!, c.DisplayIndex, c.Width.Value, c.Width.UnitType))));

        grid.ColumnReordered += (_, _) => Save();
        foreach (var column in grid.Columns)
            column.HeaderPointerReleased += (_, _) => Save();
    }

    private static void Restore(DataGrid grid, string? json)
    {
        if (string.IsNullOrEmpty(json))
            return;
        var saved = JsonSerializer.Deserialize<List<ColumnLayout>>(json) ?? [];
        // Columns changed since the layout was saved: the saved one is ignored.
        if (saved.Count != grid.Columns.Count(c => c.Tag is string))
            return;
        foreach (var entry in saved.OrderBy(e => e.DisplayIndex))
        {
            var column = grid.Columns.FirstOrDefault(c => Equals(c.Tag, entry.Tag));
            if (column is null)
                return;
            column.DisplayIndex = entry.DisplayIndex;
            column.Width = new DataGridLength(entry.Width, entry.Unit);
        }
    }
}
