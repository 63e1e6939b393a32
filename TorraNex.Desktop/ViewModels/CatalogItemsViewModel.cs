/*
 * Loads the current session's categories and catalog items into observable collections, then
 * filters the items into FilteredRows on the client from the search text. It also drives an
 * add/edit item editor modal and a categories modal. Commands that change the catalog are gated on
 * the session's active role, and Refresh re-raises their CanExecute after reloading. Save and
 * delete call the catalog service with company, user and role. On success they close the editor,
 * reset its fields and reload the rows; on failure they show the exception message instead. Change
 * hooks on the editor properties keep the computed labels and the picker popups in step.
 */
using System.Collections.ObjectModel;
using TorraNex.Core.Models;
using TorraNex.Core.Enums;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TorraNex.Desktop.ViewModels;

public partial class CatalogItemsViewModel : ViewModelBase
{
    private readonly ISessionManager _session;
    private readonly CatalogAppService _catalog;
    private readonly UiCultureService _ui;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Resolved from the service provider on first open only and reused on later opens, so every
    /// open of the categories modal refreshes this one instance.
    /// </summary>
    private CatalogCategoriesViewModel? _categoriesModal;

    public string PageTitle => _ui.T("CatalogItemsPageTitle");
    public string Intro => _ui.T("CatalogItemsIntro");
    public string GridSection => _ui.T("CatalogItemsGridSection");
    /// <summary>
    /// A null EditingItemId means add mode; this property is computed, so OnEditingItemIdChanged
    /// raises its change.
    /// </summary>
    public string EditorTitle => EditingItemId == null ? _ui.T("CatalogItemsEditorAddTitle") : _ui.T("CatalogItemsEditorEditTitle");
    public string SaveLabel => _ui.T("CatalogItemsSave");
    public string DeleteLabel => _ui.T("CatalogItemsDelete");
    public string EditorCloseLabel => _ui.T("CatalogItemsEditorClose");
    public string ContextMenuEditLabel => _ui.T("CatalogItemsContextMenuEdit");
    public string ItemSearchPlaceholder => _ui.T("CatalogItemsSearchPlaceholder");
    public string AddItemButtonLabel => _ui.T("CatalogItemsAddItemButton");

    public string InvColCode => _ui.T("InvColCode");
    public string InvColName => _ui.T("InvColName");
    public string InvColCategory => _ui.T("InvColCategory");
    public string InvColUom => _ui.T("InvColUom");
    public string InvColConsumable => _ui.T("InvColConsumable");
    public string InvColAction => _ui.T("InvColAction");
    public string InvCode => _ui.T("InvCode");
    public string InvName => _ui.T("InvName");
    public string InvCategory => _ui.T("InvCategory");
    public string InvUom => _ui.T("InvUom");
    public string InvConsumableChk => _ui.T("InvConsumableChk");

    public string ManageCategoriesLabel => _ui.T("CatalogItemsManageCategories");

    /// <summary>
    /// Empty when no category is picked; kept current by OnEditCategoryChanged and by
    /// CloseCategoriesModal.
    /// </summary>
    public string EditCategoryDisplay => EditCategory?.Name ?? "";

    public CatalogCategoriesViewModel? CategoriesModal => _categoriesModal;

    /// <summary>
    /// False when there is no current session, otherwise the permission check on the active role
    /// decides. It serves as CanExecute for the mutating commands and as the guard inside
    /// BeginEditItemFromGrid.
    /// </summary>
    private bool HasCatalogMutationRole()
    {
        SessionState? s = _session.Current;
        return s != null && TorraNex.Core.Security.Permissions.CanManageCompanySettings(s.ActiveRole);
    }

    /// <summary>
    /// Computed with no change notification of its own; NotifyCatalogMutationCommands raises it.
    /// </summary>
    public bool CanMutateCatalog => HasCatalogMutationRole();

    /// <summary>
    /// Rows holds the full list from the service, and FilteredRows holds the same row instances
    /// that pass MatchesSearch, rebuilt from Rows each time.
    /// </summary>
    public ObservableCollection<CatalogItemGridRow> Rows { get; } = new();
    public ObservableCollection<CatalogItemGridRow> FilteredRows { get; } = new();
    public ObservableCollection<CatalogCategoryPick> CategoryOptions { get; } = new();
    public ObservableCollection<string> UomOptions { get; } = new();

    [ObservableProperty] private CatalogItemGridRow? _selectedRow;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private Guid? _editingItemId;
    [ObservableProperty] private string _editCode = "";
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private CatalogCategoryPick? _editCategory;
    [ObservableProperty] private string _editUom = "EA";

    /// <summary>List search: client-side filter on catalog listing.</summary>
    [ObservableProperty] private string _itemSearchText = "";
    [ObservableProperty] private bool _editIsConsumable;
    [ObservableProperty] private bool _isCategoriesModalOpen;
    [ObservableProperty] private bool _isItemEditorModalOpen;
    [ObservableProperty] private bool _isCategoryPickerOpen;
    [ObservableProperty] private bool _isUomPickerOpen;

    public CatalogItemsViewModel(
        ISessionManager session,
        CatalogAppService catalog,
        UiCultureService ui,
        IServiceProvider serviceProvider)
    {
        _session = session;
        _catalog = catalog;
        _ui = ui;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Closes both modals, clears the search, selection, editor and status, then reloads categories
    /// and rows for the session's company.
    /// </summary>
    public void Refresh()
    {
        IsCategoriesModalOpen = false;
        IsItemEditorModalOpen = false;
        ItemSearchText = "";
        SelectedRow = null;
        ClearEditor();
        StatusMessage = null;
        SessionState s = _session.Current;
        Guid cid = s.GetRequiredCompanyId();
        ReloadCategoriesAndRows(cid, s.UserId, s.ActiveRole);
        // The active role may differ from the last load, so CanMutateCatalog and every gated
        // command's CanExecute are re-raised.
        NotifyCatalogMutationCommands();
    }

    private void NotifyCatalogMutationCommands()
    {
        OnPropertyChanged(nameof(CanMutateCatalog));
        OpenCategoriesModalCommand.NotifyCanExecuteChanged();
        OpenCategoriesFromEditorCommand.NotifyCanExecuteChanged();
        OpenAddItemModalCommand.NotifyCanExecuteChanged();
        OpenEditItemModalCommand.NotifyCanExecuteChanged();
        DeleteItemRowCommand.NotifyCanExecuteChanged();
        SaveItemCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Categories load before items, and the final rebuild applies whatever search text is current.
    /// </summary>
    private void ReloadCategoriesAndRows(Guid companyId, Guid userId, UserRole role)
    {
        CategoryOptions.Clear();
        foreach (CatalogAppService.CategoryRow c in _catalog.ListCategories(companyId, userId, role))
            CategoryOptions.Add(new CatalogCategoryPick(c.Id, c.Name));

        Rows.Clear();
        foreach (CatalogAppService.CatalogItemRow r in _catalog.ListCatalogItems(companyId, userId, role))
            Rows.Add(ToGridRow(r));
        RebuildFilteredRows();
    }

    /// <summary>
    /// The localized Yes/No labels passed here become ConsumableLabel, which is the text
    /// MatchesSearch compares for that column.
    /// </summary>
    private CatalogItemGridRow ToGridRow(CatalogAppService.CatalogItemRow r) =>
        CatalogItemGridRow.FromDto(r, _ui.T("CatalogItemsConsumableYes"), _ui.T("CatalogItemsConsumableNo"));

    /// <summary>
    /// Reloads items only and leaves CategoryOptions as they are; save and delete use this.
    /// </summary>
    private void ReloadRowsOnly()
    {
        SessionState s = _session.Current;
        Guid cid = s.GetRequiredCompanyId();
        Rows.Clear();
        foreach (CatalogAppService.CatalogItemRow r in _catalog.ListCatalogItems(cid, s.UserId, s.ActiveRole))
            Rows.Add(ToGridRow(r));
        RebuildFilteredRows();
    }

    private void RebuildFilteredRows()
    {
        FilteredRows.Clear();
        // Trimmed so a whitespace-only query counts as empty and shows every row.
        string q = ItemSearchText.Trim();
        foreach (CatalogItemGridRow r in Rows)
        {
            if (MatchesSearch(r, q))
                FilteredRows.Add(r);
        }
    }

    /// <summary>
    /// An empty query matches all rows. Otherwise a row matches when any of its five displayed
    /// columns contains the query as a case-insensitive substring under the current culture. For
    /// example, "ea" matches a row whose Uom is "EA" even if its code and name lack it.
    /// </summary>
    private static bool MatchesSearch(CatalogItemGridRow r, string q)
    {
        if (string.IsNullOrEmpty(q))
            return true;
        return r.Code.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || r.CategoryName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || r.Uom.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || r.ConsumableLabel.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Opening this picker closes the unit picker; closing it leaves the other as it is.
    /// </summary>
    [RelayCommand]
    private void ToggleCategoryPicker()
    {
        IsCategoryPickerOpen = !IsCategoryPickerOpen;
        if (IsCategoryPickerOpen)
            IsUomPickerOpen = false;
    }

    /// <summary>
    /// Mirror of ToggleCategoryPicker: opening the unit picker closes the category picker.
    /// </summary>
    [RelayCommand]
    private void ToggleUomPicker()
    {
        IsUomPickerOpen = !IsUomPickerOpen;
        if (IsUomPickerOpen)
            IsCategoryPickerOpen = false;
    }

    /// <summary>
    /// Closes the item editor first, so CloseCategoriesModal later takes its full-reload path.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCatalogMutationRole))]
    private void OpenCategoriesModal()
    {
        IsItemEditorModalOpen = false;
        OpenCategoriesModalCore();
    }

    /// <summary>
    /// Keeps the editor open and only closes its pickers, so CloseCategoriesModal later takes its
    /// editor branch.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCatalogMutationRole))]
    private void OpenCategoriesFromEditor()
    {
        IsCategoryPickerOpen = false;
        IsUomPickerOpen = false;
        OpenCategoriesModalCore();
    }

    private void OpenCategoriesModalCore()
    {
        _categoriesModal ??= _serviceProvider.GetRequiredService<CatalogCategoriesViewModel>();
        // Reassigned on every open so the modal's close request reaches CloseCategoriesModal.
        _categoriesModal.RequestClose = CloseCategoriesModal;
        _categoriesModal.Refresh();
        IsCategoriesModalOpen = true;
        // CategoriesModal is a plain getter over the field, so its change is raised by hand once
        // the instance exists.
        OnPropertyChanged(nameof(CategoriesModal));
    }

    [RelayCommand]
    private void CloseCategoriesModal()
    {
        _categoriesModal?.Refresh();
        IsCategoriesModalOpen = false;
        SessionState s = _session.Current;
        Guid cid = s.GetRequiredCompanyId();
        Guid uid = s.UserId;
        UserRole role = s.ActiveRole;

        // With the editor still open, only categories reload. The editor keeps its chosen category
        // if that id still exists, else it falls back to the first option, or null when none
        // remain. Rows and the other editor fields stay untouched.
        if (IsItemEditorModalOpen)
        {
            Guid? pickKeep = EditCategory?.Id;
            CategoryOptions.Clear();
            foreach (CatalogAppService.CategoryRow c in _catalog.ListCategories(cid, uid, role))
                CategoryOptions.Add(new CatalogCategoryPick(c.Id, c.Name));
            CatalogCategoryPick? keep = pickKeep == null
                ? null
                : CategoryOptions.FirstOrDefault(x => x.Id == pickKeep.Value);
            EditCategory = keep ?? CategoryOptions.FirstOrDefault();
            OnPropertyChanged(nameof(EditCategoryDisplay));
            return;
        }

        // Without an open editor, both lists reload and the selection and editor reset.
        ReloadCategoriesAndRows(cid, uid, role);
        SelectedRow = null;
        ClearEditor();
    }

    [RelayCommand(CanExecute = nameof(HasCatalogMutationRole))]
    private void OpenAddItemModal()
    {
        IsCategoriesModalOpen = false;
        StatusMessage = null;
        SelectedRow = null;
        ClearEditor();
        IsItemEditorModalOpen = true;
    }

    [RelayCommand]
    private void CloseItemEditorModal()
    {
        IsItemEditorModalOpen = false;
        StatusMessage = null;
        ClearEditor();
        SelectedRow = null;
    }

    /// <summary>
    /// Rechecks the role itself because a direct call bypasses the command's CanExecute. It closes
    /// the row's action popup before opening the editor on that row.
    /// </summary>
    public void BeginEditItemFromGrid(CatalogItemGridRow item)
    {
        if (!HasCatalogMutationRole())
            return;
        item.IsActionPopupOpen = false;
        IsCategoriesModalOpen = false;
        StatusMessage = null;
        SelectedRow = item;
        LoadRowIntoEditor(item);
        IsItemEditorModalOpen = true;
    }

    [RelayCommand(CanExecute = nameof(HasCatalogMutationRole))]
    private void OpenEditItemModal(CatalogItemGridRow? row)
    {
        if (row == null)
            return;
        BeginEditItemFromGrid(row);
    }

    [RelayCommand(CanExecute = nameof(HasCatalogMutationRole))]
    private void DeleteItemRow(CatalogItemGridRow? row)
    {
        if (row == null)
            return;
        row.IsActionPopupOpen = false;
        ExecuteDelete(row.Id);
    }

    /// <summary>
    /// Unit options are rebuilt with the row's unit first, so a unit outside the standard list is
    /// present before EditUom is set. The category is matched by id and becomes null when absent
    /// from CategoryOptions.
    /// </summary>
    private void LoadRowIntoEditor(CatalogItemGridRow value)
    {
        RebuildUomOptions(value.Uom);
        EditingItemId = value.Id;
        EditCode = value.Code;
        EditName = value.Name;
        EditCategory = CategoryOptions.FirstOrDefault(c => c.Id == value.CategoryId);
        EditUom = value.Uom;
        EditIsConsumable = value.IsConsumable;
    }

    /// <summary>
    /// Returns the editor to add mode, with the category defaulting to the first option (null if
    /// there are none) and the unit to "EA".
    /// </summary>
    private void ClearEditor()
    {
        RebuildUomOptions(null);
        EditingItemId = null;
        EditCode = "";
        EditName = "";
        EditCategory = CategoryOptions.FirstOrDefault();
        EditUom = "EA";
        EditIsConsumable = false;
    }

    [RelayCommand(CanExecute = nameof(HasCatalogMutationRole))]
    private void SaveItem()
    {
        SessionState s = _session.Current;
        Guid cid = s.GetRequiredCompanyId();
        // A missing category stops here with a localized message before any service call.
        if (EditCategory == null)
        {
            StatusMessage = _ui.T("CatalogItemsCategoryRequired");
            return;
        }

        try
        {
            // A non-null EditingItemId updates that item; null creates a new one.
            if (EditingItemId is { } id)
            {
                _catalog.UpdateItem(cid, s.UserId, s.ActiveRole, id, EditCode, EditName, EditCategory.Id, EditUom, EditIsConsumable);
                StatusMessage = _ui.T("CatalogItemsSaved");
            }
            else
            {
                _catalog.CreateItem(cid, s.UserId, s.ActiveRole, EditCode, EditName, EditCategory.Id, EditUom, EditIsConsumable);
                StatusMessage = _ui.T("CatalogItemsCreated");
            }

            // The editor closes and rows reload only after the service call succeeds. On an
            // exception the message is shown and the editor keeps the entered values.
            IsItemEditorModalOpen = false;
            // ClearEditor leaves StatusMessage alone, so the success message set above survives
            // the reset.
            ClearEditor();
            SelectedRow = null;
            ReloadRowsOnly();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Same pattern as SaveItem: on success it closes the editor, resets it and reloads rows; on
    /// failure only the exception message is shown.
    /// </summary>
    private void ExecuteDelete(Guid id)
    {
        SessionState s = _session.Current;
        try
        {
            _catalog.DeleteItem(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, id);
            StatusMessage = _ui.T("CatalogItemsDeleted");
            IsItemEditorModalOpen = false;
            ClearEditor();
            SelectedRow = null;
            ReloadRowsOnly();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Starts from the standard unit list and inserts a non-blank value at the top if it is absent.
    /// For example, "BOX" not in the list becomes the first option. Presence is checked with the
    /// default string equality, which is ordinal and case-sensitive.
    /// </summary>
    private void RebuildUomOptions(string? includeIfMissing)
    {
        UomOptions.Clear();
        foreach (string u in UnitOfMeasureOptions.Standard)
            UomOptions.Add(u);
        if (!string.IsNullOrWhiteSpace(includeIfMissing) && !UomOptions.Contains(includeIfMissing))
            UomOptions.Insert(0, includeIfMissing);
    }

    partial void OnEditingItemIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(EditorTitle));
    }

    /// <summary>
    /// Choosing a category closes its picker popup and refreshes the displayed category name.
    /// </summary>
    partial void OnEditCategoryChanged(CatalogCategoryPick? value)
    {
        IsCategoryPickerOpen = false;
        OnPropertyChanged(nameof(EditCategoryDisplay));
    }

    /// <summary>
    /// Choosing a unit closes the unit picker popup.
    /// </summary>
    partial void OnEditUomChanged(string value)
    {
        IsUomPickerOpen = false;
    }

    /// <summary>
    /// Every change to the search text rebuilds FilteredRows from Rows.
    /// </summary>
    partial void OnItemSearchTextChanged(string value)
    {
        RebuildFilteredRows();
    }
}
