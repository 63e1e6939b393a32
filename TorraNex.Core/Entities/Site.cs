/*
 * A named location within one company. ItemQuantities holds the per-item counts on hand there and
 * starts as an empty list.
 */
namespace TorraNex.Core.Entities;

public class Site
{
    public Guid Id { get; set; }

    public Guid CompanyId { get; set; }

    public string Name { get; set; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public Company? Company { get; set; }

    public ICollection<ItemSiteQuantity> ItemQuantities { get; set; } = new List<ItemSiteQuantity>();
}
