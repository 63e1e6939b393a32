/*
 * Represents a workspace with a name, an owning user, and the AllowNegativeStock switch that lets
 * ItemSiteQuantity counts go below zero. Every navigation collection starts as an empty list, so
 * code can add to it without first checking for null.
 */
namespace TorraNex.Core.Entities;

public class Company
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public Guid OwnerUserId { get; set; }

    public bool AllowNegativeStock { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public User? Owner { get; set; }

    public ICollection<CompanyMembership> Memberships { get; set; } = new List<CompanyMembership>();

    public ICollection<Site> Sites { get; set; } = new List<Site>();

    public ICollection<Category> Categories { get; set; } = new List<Category>();

    public ICollection<Item> Items { get; set; } = new List<Item>();

    public ICollection<AuditEvent> AuditEvents { get; set; } = new List<AuditEvent>();

    public ICollection<StockMovement> StockMovements { get; set; } = new List<StockMovement>();
}
