namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// A category choice in the item editor's picker; the picker's item template shows Name.
/// </summary>
public sealed record CatalogCategoryPick(Guid Id, string Name);
