namespace TorraNex.Core.Entities;

/// <summary>
/// Scoped to one company through CompanyId.
/// </summary>
public class Category
{
    public Guid Id { get; set; }

    public Guid CompanyId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// When true, the catalog category cannot be removed (e.g. deleting the Uncategorized baseline).
    /// </summary>
    public bool IsSystem { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public Company? Company { get; set; }

    public ICollection<Item> Items { get; set; } = new List<Item>();
}
