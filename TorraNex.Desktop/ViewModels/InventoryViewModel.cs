using System.Collections.ObjectModel;
using Avalonia.Threading;
using TorraNex.Core.Security;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// The inventory page: one row per item and site, narrowed by the search, the site filter and the
/// show-empty switch. A quantity typed into a row is saved at once; the transfer dialog moves stock
/// between two sites; Manage sites opens the sites dialog over the page.
/// </summary>
public partial class InventoryViewModel : ViewModelBase
{
    private readonly ISessionManager _session;
    private readonly InventoryAppService _inventory;
    private readonly UiCultureService _ui;
    private readonly IServiceProvider _serviceProvider;

    private IReadOnlyList<InventoryAppService.SiteDto> _sites = Array.Empty<InventoryAppService.SiteDto>();
    private IReadOnlyList<InventoryAppService.ItemRowDto> _items = Array.Empty<InventoryAppService.ItemRowDto>();
    private List<SiteOption> _siteOptions = new();
    private CatalogSitesViewModel? _sitesViewModel;

    public string BadgeText => _ui.T("Inventory");
    public string Subtitle => _ui.T("InventorySubtitle");
    public string ManageSitesLabel => _ui.T("InventoryManageSites");
    public string ShowEmptyLabel => _ui.T("InventoryShowEmpty");
    public string SearchPlaceholder => _ui.T("InventorySearchPlaceholder");
    public string SiteFilterPlaceholder => _ui.T("InventorySiteFilterPlaceholder");
    public string CodeHeader => _ui.T("InvColCode");
    public string NameHeader => _ui.T("InvColName");
    public string SiteHeader => _ui.T("InvColSite");
    public string QuantityHeader => _ui.T("InvColQuantity");
    public string ActionHeader => _ui.T("InvColAction");
    public string CloseLabel => _ui.T("InventoryClose");
    public string TransferButtonText => _ui.T("InventoryTransfer");
    public string TransferToolTip => _ui.T("InventoryTransferToolTip");
    public string TransferFromLabel => _ui.T("InventoryTransferFrom");
    public string TransferToLabel => _ui.T("InventoryTransferTo");
    public string CancelLabel => _ui.T("InventoryCancel");
    public string ConfirmTransferLabel => _ui.T("InventoryTransfer");

    public bool CanManageSites => _session.Current is { } s && Permissions.CanManageCompanySettings(s.ActiveRole);

    public CatalogSitesViewModel? SitesViewModel => _sitesViewModel;

    public ObservableCollection<InventoryGridRow> Rows { get; } = new();
    public ObservableCollection<SiteOption> FilteredSites { get; } = new();
    public ObservableCollection<SiteOption> TransferFromSites { get; } = new();
    public ObservableCollection<SiteOption> TransferToSites { get; } = new();

    public string SelectedSiteName => SelectedSite?.Display ?? "";
    public string TransferFromName => TransferFromSite?.Display ?? "";
    public string TransferToName => TransferToSite?.Display ?? "";
    public bool HasTransferDescription => !string.IsNullOrEmpty(TransferDescription);

    [ObservableProperty] private InventoryGridRow? _selectedRow;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _showEmptyRows;
    [ObservableProperty] private string _inventorySummary = "";
    [ObservableProperty] private SiteOption? _selectedSite;
    [ObservableProperty] private string _siteFilterText = "";
    [ObservableProperty] private bool _isSitePickerOpen;
    [ObservableProperty] private bool _isSitesOverlayOpen;
    [ObservableProperty] private bool _isTransferOpen;
    [ObservableProperty] private string _transferTitle = "";
    /// <summary>Empty while the dialog opens; shows why a transfer was refused.</summary>
    [ObservableProperty] private string? _transferDescription;
    [ObservableProperty] private SiteOption? _transferFromSite;
    [ObservableProperty] private SiteOption? _transferToSite;
    [ObservableProperty] private string _transferFromFilterText = "";
    [ObservableProperty] private string _transferToFilterText = "";
    [ObservableProperty] private bool _isTransferFromPickerOpen;
    [ObservableProperty] private bool _isTransferToPickerOpen;
    [ObservableProperty] private decimal? _transferQuantity;

    public InventoryViewModel(
        ISessionManager session,
        InventoryAppService inventory,
        UiCultureService ui,
        IServiceProvider serviceProvider)
    {
        _session = session;
        _inventory = inventory;
        _ui = ui;
        _serviceProvider = serviceProvider;
    }

    public void Refresh()
    {
        IsSitesOverlayOpen = false;
        IsTransferOpen = false;
        StatusMessage = null;
        OnPropertyChanged(nameof(CanManageSites));
        try
        {
            ReloadSites();
            ReloadItems();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        RebuildRows();
    }

    /// <summary>
    /// The site options are rebuilt from the service; the filter keeps the same site (by id) or
    /// falls back to all sites when it is gone.
    /// </summary>
    private void ReloadSites()
    {
        _sites = _inventory.GetSitesForCompany(_session.Current!.GetRequiredCompanyId());
        _siteOptions = _sites.Select(x => new SiteOption(x.Name, x.Id, false)).ToList();
        SelectedSite = _siteOptions.FirstOrDefault(o => o.SiteId == SelectedSite?.SiteId) ?? AllSites;
        FillSites(FilteredSites, _siteOptions.Prepend(AllSites), SiteFilterText, SelectedSite);
        FillSites(TransferFromSites, _siteOptions, TransferFromFilterText, TransferFromSite);
        FillSites(TransferToSites, _siteOptions, TransferToFilterText, TransferToSite);
    }

    /// <summary>A new but equal option each time (SiteOption is a record).</summary>
    private SiteOption AllSites => new(_ui.T("InventoryAllSites"), null, true);

    private void ReloadItems()
    {
        SessionState s = _session.Current!;
        _items = _inventory.LoadItems(s.GetRequiredCompanyId(), s.UserId, SearchText, s.ActiveRole);
    }

    private void RebuildRows()
    {
        Rows.Clear();
        bool canEdit = _session.Current is { } s && Permissions.CanEditInventory(s.ActiveRole);
        foreach (InventoryAppService.ItemRowDto item in _items)
        {
            foreach (InventoryAppService.SiteDto site in _sites)
            {
                if (SelectedSite is { SiteId: { } only } && site.Id != only)
                    continue;
                decimal quantity = item.QuantitiesBySite.GetValueOrDefault(site.Id);
                if (!ShowEmptyRows && quantity == 0m)
                    continue;
                var row = new InventoryGridRow
                {
                    ItemId = item.ItemId,
                    SiteId = site.Id,
                    Code = item.Code,
                    Name = item.Name,
                    SiteName = site.Name,
                    Unit = item.Uom,
                    IsQuantityEditable = canEdit,
                    IsTransferable = canEdit && _sites.Count > 1,
                    StatusText = StockStatus(quantity),
                    QuantityEdited = SaveQuantity
                };
                row.ShowQuantity(quantity);
                Rows.Add(row);
            }
        }
        InventorySummary = string.Format(_ui.T("InventorySummary"), _items.Count, Rows.Count);
    }

    private string StockStatus(decimal quantity) => _ui.T(quantity > 0m ? "InventoryInStock" : "InventoryOutOfStock");

    /// <summary>
    /// Stores a quantity typed into a row; a refused one is put back. The rows are not rebuilt, so
    /// the cell being left keeps its place; the loaded items are re-read for the next rebuild.
    /// </summary>
    private void SaveQuantity(InventoryGridRow row, decimal oldQuantity)
    {
        SessionState s = _session.Current!;
        try
        {
            _inventory.SetSiteQuantity(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, row.ItemId, row.SiteId, row.Quantity);
            row.StatusText = StockStatus(row.Quantity);
            StatusMessage = _ui.T("InventoryQuantitySaved");
            ReloadItems();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            // Put back once the cell's binding has finished writing the typed value, so the cell shows
            // it; the edit runs on the UI thread, whose dispatcher is the current one.
            Dispatcher.CurrentDispatcher.Post(() => row.ShowQuantity(oldQuantity));
        }
    }

    /// <summary>
    /// Lists the options whose name holds the filter text, in their order. The chosen option stays
    /// listed and the list is changed in place, so the picker's selection is never cleared.
    /// </summary>
    private static void FillSites(ObservableCollection<SiteOption> target, IEnumerable<SiteOption> options, string filter, SiteOption? chosen)
    {
        List<SiteOption> wanted = options
            .Where(o => o == chosen || o.Display.Contains(filter.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(target[i]))
                target.RemoveAt(i);
        }
        for (int i = 0; i < wanted.Count; i++)
        {
            if (i >= target.Count || target[i] != wanted[i])
                target.Insert(i, wanted[i]);
        }
    }

    [RelayCommand]
    private void ToggleSitePicker() => IsSitePickerOpen = !IsSitePickerOpen;

    [RelayCommand]
    private void ToggleTransferFromPicker() => IsTransferFromPickerOpen = !IsTransferFromPickerOpen;

    [RelayCommand]
    private void ToggleTransferToPicker() => IsTransferToPickerOpen = !IsTransferToPickerOpen;

    [RelayCommand]
    private void OpenSites()
    {
        // The dialog's view model is resolved once and reused; bindings see it through the
        // notification below.
        _sitesViewModel ??= _serviceProvider.GetRequiredService<CatalogSitesViewModel>();
        _sitesViewModel.Refresh();
        OnPropertyChanged(nameof(SitesViewModel));
        IsSitesOverlayOpen = true;
    }

    /// <summary>Sites may have been added, renamed or deleted in the dialog, so the page reloads.</summary>
    [RelayCommand]
    private void CloseSites() => Refresh();

    /// <summary>Opens the transfer dialog for the row, from its site to the first other site.</summary>
    [RelayCommand]
    private void TransferItem(InventoryGridRow? row)
    {
        if (row == null)
            return;
        SelectedRow = row;
        TransferTitle = string.Format(_ui.T("InventoryTransferTitle"), row.Code, row.Name);
        TransferDescription = null;
        TransferFromFilterText = "";
        TransferToFilterText = "";
        TransferFromSite = _siteOptions.FirstOrDefault(o => o.SiteId == row.SiteId);
        TransferToSite = _siteOptions.FirstOrDefault(o => o.SiteId != row.SiteId);
        TransferQuantity = null;
        IsTransferOpen = true;
    }

    [RelayCommand]
    private void CancelTransfer() => IsTransferOpen = false;

    /// <summary>A refused transfer keeps the dialog open with the service's message.</summary>
    [RelayCommand]
    private void ConfirmTransfer()
    {
        if (SelectedRow is not { } row)
            return;
        SessionState s = _session.Current!;
        try
        {
            _inventory.TransferBetweenSites(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, row.ItemId,
                TransferFromSite?.SiteId ?? Guid.Empty, TransferToSite?.SiteId ?? Guid.Empty, TransferQuantity ?? 0m);
            IsTransferOpen = false;
            StatusMessage = _ui.T("InventoryTransferDone");
            ReloadItems();
        }
        catch (Exception ex)
        {
            StatusMessage = TransferDescription = ex.Message;
            return;
        }
        RebuildRows();
    }

    partial void OnSelectedSiteChanged(SiteOption? value)
    {
        IsSitePickerOpen = false;
        OnPropertyChanged(nameof(SelectedSiteName));
        RebuildRows();
    }

    partial void OnSiteFilterTextChanged(string value) => FillSites(FilteredSites, _siteOptions.Prepend(AllSites), value, SelectedSite);

    partial void OnTransferFromSiteChanged(SiteOption? value)
    {
        IsTransferFromPickerOpen = false;
        OnPropertyChanged(nameof(TransferFromName));
        FillSites(TransferFromSites, _siteOptions, TransferFromFilterText, value);
    }

    partial void OnTransferToSiteChanged(SiteOption? value)
    {
        IsTransferToPickerOpen = false;
        OnPropertyChanged(nameof(TransferToName));
        FillSites(TransferToSites, _siteOptions, TransferToFilterText, value);
    }

    partial void OnTransferFromFilterTextChanged(string value) => FillSites(TransferFromSites, _siteOptions, value, TransferFromSite);

    partial void OnTransferToFilterTextChanged(string value) => FillSites(TransferToSites, _siteOptions, value, TransferToSite);

    partial void OnTransferDescriptionChanged(string? value) => OnPropertyChanged(nameof(HasTransferDescription));

    partial void OnShowEmptyRowsChanged(bool value) => RebuildRows();

    partial void OnSearchTextChanged(string value)
    {
        try
        {
            ReloadItems();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        RebuildRows();
    }
}
