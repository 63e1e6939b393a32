using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using TorraNex.Desktop.Converters;
using TorraNex.Desktop.Infrastructure;

namespace TorraNex.Desktop.Views;

public partial class InventoryView : UserControl
{
    private sealed class SelectionChromeHandler
    {
        public DataGrid grid;

        /// <summary>
        /// Expects grid to be assigned before this is called.
        /// </summary>
        internal void ApplySelectionChrome()
        {
            WorkspaceDataGridSelectionChrome.ApplyFieldTextForegroundForSelectedRows(grid);
        }
    }

    private partial class InventoryViewBuilders
    {
        public static object BuildQtyConverter(IServiceProvider serviceProvider)
        {
            // Each call returns a new converter instance.
            return new InventoryQtyDecimalConverter();
        }

        public static object BuildQtyTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The path is resolved against the row's DataContext at runtime, so renaming Quantity
            // breaks it without a compile error.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Quantity"));
            return textBlock;
        }
    }
}
