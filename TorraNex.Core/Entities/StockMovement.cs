/*
 * Records one transfer or discard of an item quantity, made by a single actor at a given time.
 * FromSiteId is required, while ToSiteId is nullable so that a discard has no destination.
 */
using TorraNex.Core.Enums;

namespace TorraNex.Core.Entities;

public class StockMovement
{
    public Guid Id { get; set; }

    public Guid CompanyId { get; set; }

    public Guid ItemId { get; set; }

    public StockMovementType MovementType { get; set; }

    public Guid FromSiteId { get; set; }

    /// <summary>Null when <see cref="MovementType"/> is <see cref="StockMovementType.Discard"/>.</summary>
    public Guid? ToSiteId { get; set; }

    /// <summary>
    /// Decimal, like ItemSiteQuantity.Quantity, so fractional amounts can be moved.
    /// </summary>
    public decimal Quantity { get; set; }

    public string? Reason { get; set; }

    /// <summary>
    /// Optional code stored next to the free-text Reason.
    /// </summary>
    public string? ReasonCode { get; set; }

    public DateTimeOffset OccurredAtUtc { get; set; }

    /// <summary>The operator who performed the transfer or discard.</summary>
    public Guid ActorUserId { get; set; }

    public Company? Company { get; set; }

    public Item? Item { get; set; }

    public Site? FromSite { get; set; }

    public Site? ToSite { get; set; }

    public User? Actor { get; set; }
}
