using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorraNex.Desktop.ViewModels.Catalog;

namespace TorraNex.Desktop.Views;

public partial class InventoryView : UserControl
{
    private void InventoryQtyTextBox_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // An empty or "0" field is left unselected so typing simply appends to the caret position.
        if (sender is not TextBox tb
            || string.IsNullOrEmpty(tb.Text)
            || tb.Text == "0")
        {
            return;
        }

        // Selection is deferred because the TextBox places the caret after GotFocus returns, which
        // would clear a SelectAll done here.
        Dispatcher.UIThread.Post(tb.SelectAll, DispatcherPriority.Input);
    }

    private void FocusInventoryQtyEntry()
    {
        void TryFocus()
        {
            if (DataContext is not InventoryViewModel vm)
            {
                return;
            }

            // Each row's control gets focus in turn; the loop stops at the first whose text is
            // neither empty nor "0", so with only zero rows the last focusable one keeps focus.
            foreach (object? raw in vm.Rows)
            {
                if (raw is not InventoryRow row)
                {
                    continue;
                }

                Control? ctl             = FindQuantityFocusControlForRow(row);
                TextBox? inventoryQtyBox = ctl as TextBox;

                // Focus is attempted even when the control is not a TextBox, or holds empty or "0"
                // text.
                ctl?.Focus();

                if (inventoryQtyBox is null || string.IsNullOrEmpty(inventoryQtyBox.Text) ||
                    inventoryQtyBox.Text == "0")
                {
                    continue;
                }

                Dispatcher.UIThread.Post(inventoryQtyBox.SelectAll, DispatcherPriority.Input);

                break;
            }
        }

        // Posted twice: the Input pass can run before the rows' cells are realized, so a
        // Background pass retries once layout has caught up. Both passes may focus and select.
        Dispatcher.UIThread.Post(TryFocus, DispatcherPriority.Input);
        Dispatcher.UIThread.Post(TryFocus, DispatcherPriority.Background);
    }

    private Control BuildInventoryQtyCell()
    {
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
        quantityText.Bind(TextBlock.TextProperty, new Binding("Quantity") { StringFormat = "N2" });
        quantityText.Bind(TextBlock.ForegroundProperty, quantityText.GetResourceObservable("AppFieldTextBrush"));

        readOnlyGrid.Children.Add(quantityText);
        readOnlyGrid.Children.Add(CreateUnitLabel());

        var root = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Stretch
        };
        // The three children overlap in one Panel; their visibility bindings decide which is
        // shown, and if several are visible the later child draws on top.
        root.Children.Add(readOnlyGrid);
        root.Children.Add(CreateQtyEditShell("IsDeltaEditable", "DeltaQuantity"));
        root.Children.Add(CreateQtyEditShell("IsQuantityEditable", "Quantity"));

        return root;
    }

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
        // LostFocus trigger means a typed value reaches the view model only when the field is
        // left, not per keystroke.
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

    private static TextBlock CreateUnitLabel()
    {
        var unitText = new TextBlock
        {
            VerticalAlignment   = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Avalonia.Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(unitText, 1);
        unitText.Bind(TextBlock.TextProperty, new Binding("UnitLabel"));
        unitText.Bind(TextBlock.ForegroundProperty, unitText.GetResourceObservable("AppBodyBrush"));
        // The unit column keeps its 56 width even when the label is hidden.
        unitText.Bind(IsVisibleProperty, new Binding("UnitLabel") { Converter = StringConverters.IsNotNullOrEmpty });

        return unitText;
    }
}
