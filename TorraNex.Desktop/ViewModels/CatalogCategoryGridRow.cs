namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// One category in the dialog's grid. Name is edited in place; StoredName is the saved name it is
/// compared with. IsDefault marks the system category, whose name is read-only and which has no
/// delete action.
/// </summary>
public sealed class CatalogCategoryGridRow
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required string StoredName { get; set; }
    public required bool IsDefault { get; init; }
}
