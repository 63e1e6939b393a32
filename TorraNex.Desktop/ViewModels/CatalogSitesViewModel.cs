using System.Collections.ObjectModel;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// The sites dialog over the inventory page. Adding and deleting are saved at once; names typed
/// into the rows are saved together by Save; Export writes the sites list to an Excel file in the
/// user's documents folder.
/// </summary>
public partial class CatalogSitesViewModel : ViewModelBase
{
    private readonly ISessionManager _session;
    private readonly CatalogAppService _catalog;
    private readonly InventoryAppService _inventory;
    private readonly ImportExportAppService _importExport;
    private readonly UiCultureService _ui;

    private readonly List<CatalogSiteGridRow> _rows = new();

    public string Title => _ui.T("CatalogSitesTitle");
    public string SearchWatermark => _ui.T("CatalogSitesSearchPlaceholder");
    public string ExportButtonLabel => _ui.T("CatalogSitesExport");
    public string SitesPageHint => _ui.T("CatalogSitesHint");
    public string NewSitePlaceholder => _ui.T("CatalogSitesNewPlaceholder");
    public string NameColumnHeader => _ui.T("InvColName");
    public string ActionColumnHeader => _ui.T("InvColAction");
    public string DeleteRowActionLabel => _ui.T("CatalogSitesDelete");
    public string SaveResultsButtonLabel => _ui.T("CatalogSitesSave");
    public string AddSiteButtonLabel => _ui.T("CatalogSitesAdd");

    /// <summary>Holds the same row instances as the loaded list, narrowed by the search text.</summary>
    public ObservableCollection<CatalogSiteGridRow> SiteRows { get; } = new();

    [ObservableProperty] private string _searchText = "";
    /// <summary>The name of the site to add.</summary>
    [ObservableProperty] private string _newSiteName = "";
    [ObservableProperty] private string? _saveResultMessage;

    public CatalogSitesViewModel(
        ISessionManager session,
        CatalogAppService catalog,
        InventoryAppService inventory,
        ImportExportAppService importExport,
        UiCultureService ui)
    {
        _session = session;
        _catalog = catalog;
        _inventory = inventory;
        _importExport = importExport;
        _ui = ui;
    }

    /// <summary>Drops unsaved renames, the search, the new name and the message, and reloads.</summary>
    public void Refresh()
    {
        SearchText = "";
        NewSiteName = "";
        SaveResultMessage = null;
        Reload();
    }

    private void Reload()
    {
        _rows.Clear();
        foreach (InventoryAppService.SiteDto site in _inventory.GetSitesForCompany(_session.Current!.GetRequiredCompanyId()))
            _rows.Add(new CatalogSiteGridRow { Id = site.Id, Name = site.Name, StoredName = site.Name });
        RebuildSiteRows();
    }

    /// <summary>The search only narrows the loaded rows, so names typed but not saved are kept.</summary>
    private void RebuildSiteRows()
    {
        SiteRows.Clear();
        string q = SearchText.Trim();
        foreach (CatalogSiteGridRow r in _rows.Where(r => r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            SiteRows.Add(r);
    }

    [RelayCommand]
    private void AddSite()
    {
        if (Change(s => _catalog.CreateSite(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, NewSiteName), "CatalogSitesCreated"))
            NewSiteName = "";
    }

    [RelayCommand]
    private void DeleteRow(CatalogSiteGridRow? row)
    {
        if (row != null)
            Change(s => _catalog.DeleteSite(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, row.Id), "CatalogSitesDeleted");
    }

    /// <summary>
    /// Renames every row whose name was edited. A refused rename stops there with its message and
    /// keeps the typed names; renames already saved are not redone on the next try.
    /// </summary>
    [RelayCommand]
    private void SaveResults() => Change(s =>
    {
        foreach (CatalogSiteGridRow r in _rows.Where(r => r.Name != r.StoredName))
        {
            _catalog.RenameSite(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, r.Id, r.Name);
            r.StoredName = r.Name;
        }
    }, "CatalogSitesSaved");

    [RelayCommand]
    private void ExportSites()
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        string path = Path.Combine(folder, $"TorraNex-sites-{DateTime.Now:yyyy-MM-dd-HHmmss}.xlsx");
        try
        {
            SessionState s = _session.Current!;
            _importExport.ExportSitesExcel(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, path);
            SaveResultMessage = string.Format(_ui.T("CatalogSitesExported"), path);
        }
        catch (Exception ex)
        {
            SaveResultMessage = ex.Message;
        }
    }

    /// <summary>Runs one change; on success reloads the rows and shows the message for <paramref name="doneKey"/>.</summary>
    private bool Change(Action<SessionState> change, string doneKey)
    {
        try
        {
            change(_session.Current!);
        }
        catch (Exception ex)
        {
            SaveResultMessage = ex.Message;
            return false;
        }
        Reload();
        SaveResultMessage = _ui.T(doneKey);
        return true;
    }

    partial void OnSearchTextChanged(string value) => RebuildSiteRows();
}
