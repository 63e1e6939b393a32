using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// One catalog item in the grid. Only the action popup flag changes after the row is built; the
/// rows are rebuilt from the service after every save.
/// </summary>
public sealed partial class CatalogItemGridRow : ObservableObject
{
    public required Guid Id { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required Guid CategoryId { get; init; }
    public required string CategoryName { get; init; }
    public required string Uom { get; init; }
    public required bool IsConsumable { get; init; }
    public required string ConsumableLabel { get; init; }

    [ObservableProperty] private bool _isActionPopupOpen;

    [RelayCommand]
    private void ToggleActions() => IsActionPopupOpen = !IsActionPopupOpen;

    public static CatalogItemGridRow FromDto(CatalogAppService.CatalogItemRow r, string consumableYes, string consumableNo) => new()
    {
        Id = r.Id,
        Code = r.Code,
        Name = r.Name,
        CategoryId = r.CategoryId,
        CategoryName = r.CategoryName,
        Uom = r.Uom,
        IsConsumable = r.IsConsumable,
        ConsumableLabel = r.IsConsumable ? consumableYes : consumableNo
    };
}
