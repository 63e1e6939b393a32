using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TorraNex.Desktop.Converters;

/// <summary>
/// Quantity cell text: the decimal without trailing zeros (stored to four places); typed text that
/// is not a number leaves the quantity unchanged.
/// </summary>
public sealed class InventoryQtyDecimalConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is decimal d ? d.ToString("0.####", culture) : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        decimal.TryParse(value as string, NumberStyles.Number, culture, out var d) ? d : BindingOperations.DoNothing;
}
