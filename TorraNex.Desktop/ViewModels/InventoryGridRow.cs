using CommunityToolkit.Mvvm.ComponentModel;

namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// One item at one site on the inventory page. A quantity typed into the row's cell is reported
/// through <see cref="QuantityEdited"/> with the previous value, so the page can store it or put the
/// old value back.
/// </summary>
public partial class InventoryGridRow : ObservableObject
{
    private bool _showing;

    public required Guid ItemId { get; init; }
    public required Guid SiteId { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required string SiteName { get; init; }
    public required string Unit { get; init; }

    public bool IsQuantityEditable { get; init; }
    /// <summary>The cell's second editor (an amount to add); no row opens it, so it stays hidden.</summary>
    public bool IsDeltaEditable => false;
    public decimal DeltaQuantity { get; set; }
    public bool IsQuantityReadOnly => !IsQuantityEditable && !IsDeltaEditable;
    public bool IsTransferable { get; init; }

    public Action<InventoryGridRow, decimal>? QuantityEdited { get; init; }

    [ObservableProperty] private decimal _quantity;
    [ObservableProperty] private string _statusText = "";

    /// <summary>Sets the quantity without reporting it as typed: for loading and for putting back a refused value.</summary>
    public void ShowQuantity(decimal quantity)
    {
        _showing = true;
        Quantity = quantity;
        _showing = false;
    }

    partial void OnQuantityChanged(decimal oldValue, decimal newValue)
    {
        if (!_showing)
            QuantityEdited?.Invoke(this, oldValue);
    }
}
