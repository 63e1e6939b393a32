namespace TorraNex.Core.Entities;

/// <summary>
/// Quantity of an item on hand at one <see cref="Site"/>. The same item can exist at
/// multiple sites with different counts.
/// Can be negative only when the company has <see cref="Company.AllowNegativeStock"/> enabled.
/// </summary>
public class ItemSiteQuantity
{
    /// <summary>
    /// Keyed by item and site; one row per pair holds the current count.
    /// </summary>
    public Guid ItemId { get; set; }

    public Guid SiteId { get; set; }

    public decimal Quantity { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public Item? Item { get; set; }

    public Site? Site { get; set; }
}
