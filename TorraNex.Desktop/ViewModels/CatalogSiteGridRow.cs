namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// One site in the sites dialog's grid. Name is edited in place; StoredName is the saved name it is
/// compared with when the renames are saved.
/// </summary>
public sealed class CatalogSiteGridRow
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required string StoredName { get; set; }
}
