namespace TorraNex.Core.Entities;

public class Item
{
    public Guid Id { get; set; }

    public Guid CompanyId { get; set; }

    public Guid CategoryId { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "EA" when no unit is given.
    /// </summary>
    public string UnitOfMeasure { get; set; } = "EA";

    /// <summary>Optional barcode / manufacturer part number.</summary>
    public string? Barcode { get; set; }

    /// <summary>Below this level (when both thresholds are set), the item is considered low stock.</summary>
    public decimal? ReorderMin { get; set; }

    /// <summary>Above this level (when both thresholds are set), the item is considered over-stocked.</summary>
    public decimal? ReorderMax { get; set; }

    /// <summary>
    /// Consumable items are the ones discarded through StockMovementType.Discard.
    /// </summary>
    public bool IsConsumable { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public Company? Company { get; set; }

    public Category? Category { get; set; }

    public ICollection<ItemSiteQuantity> SiteQuantities { get; set; } = new List<ItemSiteQuantity>();

    public ICollection<StockMovement> StockMovements { get; set; } = new List<StockMovement>();
}
