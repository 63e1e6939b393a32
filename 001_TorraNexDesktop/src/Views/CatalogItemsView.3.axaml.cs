using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TorraNex.Desktop.Infrastructure;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Desktop.Views;

public partial class CatalogItemsView : UserControl
{
    /// <summary>
    /// Loads this view's layout from its markup.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private sealed class SelectedRowsStyler
    {
        /// <summary>
        /// Assign before calling ApplySelectedRowsForeground; only this table's selected rows get
        /// restyled.
        /// </summary>
        public DataGrid grid;

        internal void ApplySelectedRowsForeground()
        {
            WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
        }
    }
}
