using System.Collections.ObjectModel;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// The categories dialog over the catalog items page. Adding and deleting are saved at once;
/// renames typed into the rows are saved together by the primary action, which then closes.
/// </summary>
public partial class CatalogCategoriesViewModel : ViewModelBase
{
    private readonly ISessionManager _session;
    private readonly CatalogAppService _catalog;
    private readonly UiCultureService _ui;

    private readonly List<CatalogCategoryGridRow> _rows = new();

    public string BadgeText => _ui.T("CatalogCategoriesBadge");
    public string HintText => _ui.T("CatalogCategoriesHint");
    public string SearchPlaceholder => _ui.T("CatalogCategoriesSearchPlaceholder");
    public string AddButtonText => _ui.T("CatalogCategoriesAdd");
    public string NewCategoryPlaceholder => _ui.T("CatalogCategoriesNewPlaceholder");
    public string NameColumnHeader => _ui.T("InvColName");
    public string ActionColumnHeader => _ui.T("InvColAction");
    public string DeleteText => _ui.T("CatalogCategoriesDelete");
    public string CancelText => _ui.T("CatalogCategoriesCancel");
    public string PrimaryActionText => _ui.T("CatalogCategoriesSave");

    /// <summary>Holds the same row instances as the loaded list, narrowed by the search text.</summary>
    public ObservableCollection<CatalogCategoryGridRow> FilteredItems { get; } = new();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _newCategoryName = "";
    [ObservableProperty] private string? _formMessage;

    /// <summary>Set by the page that hosts the dialog; called by Cancel and after a successful save.</summary>
    public Action? RequestClose { get; set; }

    public CatalogCategoriesViewModel(ISessionManager session, CatalogAppService catalog, UiCultureService ui)
    {
        _session = session;
        _catalog = catalog;
        _ui = ui;
    }

    /// <summary>Drops unsaved renames, the search, the new name and the message, and reloads.</summary>
    public void Refresh()
    {
        SearchText = "";
        NewCategoryName = "";
        FormMessage = null;
        Reload();
    }

    private void Reload()
    {
        SessionState s = _session.Current!;
        _rows.Clear();
        foreach (CatalogAppService.CategoryRow c in _catalog.ListCategories(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole))
            _rows.Add(new CatalogCategoryGridRow { Id = c.Id, Name = c.Name, StoredName = c.Name, IsDefault = c.IsSystem });
        RebuildFilteredItems();
    }

    private void RebuildFilteredItems()
    {
        FilteredItems.Clear();
        string q = SearchText.Trim();
        foreach (CatalogCategoryGridRow r in _rows)
        {
            if (q.Length == 0 || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                FilteredItems.Add(r);
        }
    }

    [RelayCommand]
    private void Add() => Run(s => _catalog.CreateCategory(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, NewCategoryName),
        "CatalogCategoriesCreated", () => NewCategoryName = "");

    /// <summary>The row's action: deletes the category (the view hides it on the system row).</summary>
    [RelayCommand]
    private void Delete(CatalogCategoryGridRow? row)
    {
        if (row != null)
            Run(s => _catalog.DeleteCategory(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, row.Id), "CatalogCategoriesDeleted", null);
    }

    /// <summary>
    /// Renames every row whose name was edited. A refused rename stops here with its message and
    /// keeps the typed names; renames already saved are not redone on the next try.
    /// </summary>
    [RelayCommand]
    private void PrimaryAction()
    {
        SessionState s = _session.Current!;
        try
        {
            foreach (CatalogCategoryGridRow r in _rows.Where(r => !r.IsDefault && r.Name != r.StoredName))
            {
                _catalog.RenameCategory(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, r.Id, r.Name);
                r.StoredName = r.Name;
            }
        }
        catch (Exception ex)
        {
            FormMessage = ex.Message;
            return;
        }

        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();

    /// <summary>Runs one change; on success reloads the rows and shows the message for <paramref name="doneKey"/>.</summary>
    private void Run(Action<SessionState> change, string doneKey, Action? onDone)
    {
        try
        {
            change(_session.Current!);
            onDone?.Invoke();
            Reload();
            FormMessage = _ui.T(doneKey);
        }
        catch (Exception ex)
        {
            FormMessage = ex.Message;
        }
    }

    partial void OnSearchTextChanged(string value) => RebuildFilteredItems();
}
