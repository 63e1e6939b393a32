/*
 * Drives the main window shell: it mirrors the session's company list into a searchable workspace
 * picker, decides which nav entries the active role may see, and swaps the displayed section view
 * model. Choosing a company writes the new id into the session, records the switch, re-raises the
 * permission flags and reloads the current section so it is checked against the new role. The
 * theme is stored on the root view model and passed through, and the profile name is read from
 * preferences keyed by user id. The constructor subscribes to a static event and the root's change
 * event, so DetachFromNavigation must run before the shell is dropped.
 */
using System.Collections.ObjectModel;
using TorraNex.Core.Security;
using TorraNex.Desktop.Infrastructure;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TorraNex.Desktop.ViewModels;

public partial class MainShellViewModel : ViewModelBase
{
    /// <summary>
    /// Set only while RestoreSelectedCompanyFromSession assigns SelectedCompany, so the change
    /// handler still syncs the session but leaves the picker's open state and search text alone.
    /// </summary>
    bool _restoringCompanySelection;

    readonly IServiceProvider _sp;
    readonly ISessionManager _session;
    readonly AuthAppService _auth;
    readonly UiCultureService _ui;
    readonly PreferencesService _prefs;
    readonly RootViewModel _root;
    readonly WorkspaceShellBridge _workspaceShell;

    [ObservableProperty] ViewModelBase _section = default!;
    [ObservableProperty] CompanyChoice? _selectedCompany;
    [ObservableProperty] bool _isCompanyPickerOpen;

    /// <summary>Full list from session (after refresh).</summary>
    public ObservableCollection<CompanyChoice> Companies { get; } = new();

    /// <summary>Filtered Companies shown in the workspace menu (search matches name and role).</summary>
    public ObservableCollection<CompanyChoice> FilteredCompanies { get; } = new();

    /// <summary>
    /// Each Show flag is computed from the current session on every read and is not cached, so
    /// callers must raise a change notification for it whenever the active company or role changes.
    /// </summary>
    public bool ShowAudit
    {
        get
        {
            var s = _session.Current;
            return s is { HasCompany: true } && Permissions.CanViewAuditTrail(s.ActiveRole);
        }
    }

    public bool ShowUsers
    {
        get
        {
            var s = _session.Current;
            return s is { HasCompany: true } && Permissions.CanManageUsers(s.ActiveRole);
        }
    }

    public bool ShowCatalog
    {
        get
        {
            var s = _session.Current;
            return s is { HasCompany: true } && Permissions.CanBrowseWorkspaceCatalog(s.ActiveRole);
        }
    }

    /// <summary>
    /// Import/export is shown if the role can do any one of export, settings management or audit
    /// viewing.
    /// </summary>
    public bool ShowImportExport
    {
        get
        {
            var s = _session.Current;
            return s is { HasCompany: true }
                   && (Permissions.CanExportInventory(s.ActiveRole)
                       || Permissions.CanManageCompanySettings(s.ActiveRole)
                       || Permissions.CanViewAuditTrail(s.ActiveRole));
        }
    }

    public bool IsInventoryNavSelected => Section is InventoryViewModel;

    public bool IsImportExportNavSelected => Section is ImportExportViewModel;

    public bool IsCatalogItemsNavSelected => Section is CatalogItemsViewModel;

    public bool IsAuditNavSelected => Section is AuditTrailViewModel;

    public bool IsUsersNavSelected => Section is UsersViewModel;

    public bool IsAccountNavSelected => Section is AccountViewModel;

    public string NavSectionMain => _ui.T("NavSectionMain");

    public string NavWorkspace => _ui.T("NavWorkspace");

    public string CompanySearchWatermark => _ui.T("NavCompanySearchWatermark");

    /// <summary>Sign out affordance in the nav rail.</summary>
    public string SignOutLabel => _ui.T("SignOut");

    /// <summary>
    /// Falls back to the localized "no workspace" text when nothing is selected.
    /// </summary>
    public string CompanyPickerSummary =>
        SelectedCompany?.Name ?? _ui.T("NavNoWorkspace");

    /// <summary>
    /// An empty query matches every company. Otherwise the name is compared case-insensitively
    /// under the current culture, and the role's enum name is compared ordinally, so a query like
    /// "adm" matches an Admin role whatever the company is called.
    /// </summary>
    static bool MatchesPickerFilter(string q, CompanyChoice c)
    {
        if (string.IsNullOrEmpty(q))
            return true;
        if (c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            return true;
        return c.Role.ToString().Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// While the picker is open, a selected company that fails the filter is pinned first so the
    /// current choice stays visible. For example, with the search "ware" and "Acme" selected, Acme
    /// comes first, followed by only the matching companies. The id set keeps it from being listed
    /// twice.
    /// </summary>
    void RebuildFilteredCompanies()
    {
        FilteredCompanies.Clear();
        // Trimming means a whitespace-only search behaves like an empty one and lists everything.
        var q = CompanyPickerSearch.Trim();
        var seenIds = new HashSet<Guid>();
        if (IsCompanyPickerOpen && SelectedCompany is not null && !MatchesPickerFilter(q, SelectedCompany))
        {
            FilteredCompanies.Add(SelectedCompany);
            seenIds.Add(SelectedCompany.Id);
        }

        foreach (var c in Companies)
        {
            if (seenIds.Contains(c.Id))
                continue;
            if (!MatchesPickerFilter(q, c))
                continue;
            FilteredCompanies.Add(c);
            seenIds.Add(c.Id);
        }
    }

    [ObservableProperty] private string _windowTitle = "TorraNex";

    [ObservableProperty] private string _companyPickerSearch = "";

    /// <summary>True when <see cref="IsDarkMode"/> is false (Light profile).</summary>
    public bool IsLightMode => !IsDarkMode;

    public string ThemeToggleLabel =>
        IsDarkMode ? _ui.T("ThemeToggleDarkMode") : _ui.T("ThemeToggleLightMode");

    public string InventoryNavLabel => _ui.T("Inventory");

    public string ImportExportNavLabel => _ui.T("NavImportExport");

    public string CatalogItemsNavLabel => _ui.T("NavCatalogItems");

    public string AuditNavLabel => _ui.T("AuditTrail");

    public string UsersNavLabel => _ui.T("People");

    public string AccountNavLabel => _ui.T("Account");

    /// <summary>Product name on the expanded rail.</summary>
    public string NavAppProductName => _ui.T("AppTitle");

    /// <summary>Initials of the profile display name (nav rail avatar).</summary>
    public string ProfileInitials =>
        ProfileDisplayNameHelper.FormatInitials(ResolveProfileDisplayName());

    /// <summary>Profile display name next to the avatar on the nav rail.</summary>
    public string ProfileDisplayName => ResolveProfileDisplayName();

    public MainShellViewModel(
        IServiceProvider sp,
        ISessionManager session,
        AuthAppService auth,
        UiCultureService ui,
        PreferencesService prefs,
        RootViewModel root,
        WorkspaceShellBridge workspaceShell)
    {
        _sp = sp;
        _session = session;
        _auth = auth;
        _ui = ui;
        _prefs = prefs;
        _root = root;
        _workspaceShell = workspaceShell;
        ProfileDisplayNotifications.Changed += OnProfileDisplayChanged;
        _root.PropertyChanged += OnRootPropertyChanged;

        // Assigning SelectedCompany inside this call runs the selection-changed handler, which may
        // already sync the session and reload a section before the explicit inventory opening
        // below.
        RefreshCompaniesFromSession();
        WindowTitle = _ui.T("AppTitle");
        OnPropertyChanged(nameof(ShowAudit));
        OnPropertyChanged(nameof(ShowUsers));
        OnPropertyChanged(nameof(ShowCatalog));
        OnPropertyChanged(nameof(ShowImportExport));
        OpenInventory();
        // Attaching comes last, once companies and the first section are in place.
        _workspaceShell.Attach(this);
    }

    /// <summary>Selects the company with the given id when it is in the list.</summary>
    public bool TryActivateCompany(Guid companyId)
    {
        var choice = Companies.FirstOrDefault(x => x.Id == companyId);
        if (choice is null)
            return false;
        SelectedCompany = choice;
        return true;
    }

    /// <summary>
    /// Does nothing without a session. The Show flags are re-raised because the refreshed list may
    /// have changed the active company or role.
    /// </summary>
    public void SyncWorkspacesAfterDbChange()
    {
        var s = _session.Current;
        if (s is null)
            return;
        _auth.SyncSessionCompaniesPreserveSelection(s);
        RefreshCompaniesFromSession();
        OnPropertyChanged(nameof(ShowAudit));
        OnPropertyChanged(nameof(ShowUsers));
        OnPropertyChanged(nameof(ShowCatalog));
        OnPropertyChanged(nameof(ShowImportExport));
    }

    public void RefreshOpenAccountCompanyList()
    {
        if (Section is AccountViewModel acct)
            acct.RefreshCompanyRowsOnly();
    }

    /// <summary>
    /// Application theme (dark vs light).
    /// </summary>
    public bool IsDarkMode
    {
        get => _root.IsDarkMode;
        set
        {
            // The early return keeps from writing the root and raising notifications when the
            // value is unchanged.
            if (_root.IsDarkMode == value)
                return;
            _root.IsDarkMode = value;
            OnPropertyChanged(nameof(IsDarkMode));
            OnPropertyChanged(nameof(IsLightMode));
            OnPropertyChanged(nameof(ThemeToggleLabel));
        }
    }

    /// <summary>
    /// Relays theme changes made on the root directly, so bindings on this shell stay current
    /// either way.
    /// </summary>
    void OnRootPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RootViewModel.IsDarkMode))
            return;
        OnPropertyChanged(nameof(IsDarkMode));
        OnPropertyChanged(nameof(IsLightMode));
        OnPropertyChanged(nameof(ThemeToggleLabel));
    }

    void OnProfileDisplayChanged()
    {
        OnPropertyChanged(nameof(ProfileInitials));
        OnPropertyChanged(nameof(ProfileDisplayName));
    }

    string ResolveProfileDisplayName()
    {
        var s = _session.Current;
        // Falls back to a dash when no session exists, for example during sign-out.
        if (s is null)
            return "—";
        var first = _prefs.Get(PreferenceKeys.ProfileFirstName(s.UserId));
        var last = _prefs.Get(PreferenceKeys.ProfileLastName(s.UserId));
        return ProfileDisplayNameHelper.GetDisplayName(s.Username, first, last);
    }

    void RefreshCompaniesFromSession()
    {
        Companies.Clear();
        // Requires an active session and throws if Current is null. An active id that is missing
        // from the list falls back to the first company, or to null when the list is empty.
        var s = _session.Current!;
        foreach (var c in s.Companies)
            Companies.Add(c);
        var aid = s.ActiveCompanyId;
        SelectedCompany = aid.HasValue
            ? Companies.FirstOrDefault(x => x.Id == aid.Value) ?? Companies.FirstOrDefault()
            : Companies.FirstOrDefault();
        RebuildFilteredCompanies();
        OnPropertyChanged(nameof(CompanyPickerSummary));
    }

    void RestoreSelectedCompanyFromSession()
    {
        // Leaves the selection alone when there are no companies or no session. It also skips the
        // assignment if the expected object is already selected, so no change event fires.
        if (Companies.Count == 0) return;
        var s = _session.Current;
        if (s is null) return;

        var aid = s.ActiveCompanyId;
        var expected = aid.HasValue
            ? Companies.FirstOrDefault(x => x.Id == aid.Value) ?? Companies.FirstOrDefault()
            : Companies.FirstOrDefault();

        if (expected is null)
            return;
        if (ReferenceEquals(SelectedCompany, expected))
            return;

        _restoringCompanySelection = true;
        try
        {
            SelectedCompany = expected;
        }
        finally
        {
            _restoringCompanySelection = false;
        }
    }

    /// <summary>
    /// Runs before every section swap, including the temporary null set by ReloadSection, so
    /// pending profile edits are saved before the account view is left.
    /// </summary>
    partial void OnSectionChanging(ViewModelBase value)
    {
        if (Section is AccountViewModel accountNav)
            accountNav.FlushPendingProfileAutoSave();
    }

    partial void OnSectionChanged(ViewModelBase value)
    {
        OnPropertyChanged(nameof(IsInventoryNavSelected));
        OnPropertyChanged(nameof(IsImportExportNavSelected));
        OnPropertyChanged(nameof(IsCatalogItemsNavSelected));
        OnPropertyChanged(nameof(IsAuditNavSelected));
        OnPropertyChanged(nameof(IsUsersNavSelected));
        OnPropertyChanged(nameof(IsAccountNavSelected));
    }

    /// <summary>
    /// Picking null, for example when a bound list is cleared, is undone by restoring the session's
    /// company rather than leaving the shell without a workspace.
    /// </summary>
    partial void OnSelectedCompanyChanged(CompanyChoice? value)
    {
        OnPropertyChanged(nameof(CompanyPickerSummary));

        var s = _session.Current;
        if (s is null)
            return;

        if (value == null)
        {
            RestoreSelectedCompanyFromSession();
            return;
        }

        if (s.ActiveCompanyId != value.Id)
        {
            // The previous id falls back to the new id when the session had no active company, so
            // the recorded change shows the same id on both sides.
            var prevSnapshot = s.ActiveCompanyId ?? value.Id;
            s.ActiveCompanyId = value.Id;
            _auth.RecordActiveCompanyChanged(s, prevSnapshot, value.Id);
            _session.TouchActivity();
            OnPropertyChanged(nameof(ShowAudit));
            OnPropertyChanged(nameof(ShowUsers));
            OnPropertyChanged(nameof(ShowCatalog));
            OnPropertyChanged(nameof(ShowImportExport));
            // Reloading after the Show* notifications lets the section's Open method check
            // permissions for the new company's role; a section the role no longer allows falls
            // back to inventory.
            ReloadSection();
        }

        // During a restore the handler stops here, after the session sync, so an open picker keeps
        // its state and search text.
        if (_restoringCompanySelection)
            return;

        IsCompanyPickerOpen = false;
        // Clearing a non-empty search already rebuilds through OnCompanyPickerSearchChanged, so
        // the else branch rebuilds only when nothing else would.
        if (!string.IsNullOrEmpty(CompanyPickerSearch))
            CompanyPickerSearch = "";
        else
            RebuildFilteredCompanies();
    }

    /// <summary>
    /// Opening the picker always starts from an empty search. As with selection, the list is
    /// rebuilt exactly once, either by the search reset or directly.
    /// </summary>
    partial void OnIsCompanyPickerOpenChanged(bool value)
    {
        if (!value)
            return;
        if (!string.IsNullOrEmpty(CompanyPickerSearch))
            CompanyPickerSearch = "";
        else
            RebuildFilteredCompanies();
    }

    partial void OnCompanyPickerSearchChanged(string value) => RebuildFilteredCompanies();

    /// <summary>
    /// Section is nulled first, so any Open method that refuses because of permissions leaves it
    /// null, and the final check then opens inventory. The catalog sites view maps to inventory
    /// rather than reopening itself.
    /// </summary>
    void ReloadSection()
    {
        var t = Section?.GetType();
        Section = null!;
        if (t == typeof(InventoryViewModel)) { OpenInventory(); return; }
        if (t == typeof(ImportExportViewModel)) OpenImportExport();
        if (t == typeof(AuditTrailViewModel)) OpenAudit();
        if (t == typeof(UsersViewModel)) OpenUsers();
        if (t == typeof(AccountViewModel)) { OpenAccount(); return; }
        if (t == typeof(CatalogSitesViewModel)) { OpenInventory(); return; }
        if (t == typeof(CatalogItemsViewModel)) ActivateCatalogItems();
        // Any other section type, a null Section, and a section the role no longer allows reopen
        // inventory.
        if (Section is null)
            OpenInventory();
    }

    [RelayCommand]
    void ToggleCompanyPicker() => IsCompanyPickerOpen = !IsCompanyPickerOpen;

    [RelayCommand]
    private void OpenInventory()
    {
        // Every navigation resolves the view model from the container and refreshes it before it
        // is shown.
        var inv = _sp.GetRequiredService<InventoryViewModel>();
        inv.Refresh();
        Section = inv;
    }

    [RelayCommand]
    private void OpenImportExport()
    {
        // The guard returns without changing Section when the role lacks every import/export
        // permission. The other guarded Open methods work the same way.
        if (!ShowImportExport) return;
        var v = _sp.GetRequiredService<ImportExportViewModel>();
        v.Refresh();
        Section = v;
    }

    [RelayCommand]
    private void OpenCatalogItems() => ActivateCatalogItems();

    /// <summary>
    /// Lets code outside the shell reach the catalog with the same permission check as the command.
    /// </summary>
    public void NavigateToCatalogItems() => ActivateCatalogItems();

    private void ActivateCatalogItems()
    {
        if (!ShowCatalog)
            return;
        var x = _sp.GetRequiredService<CatalogItemsViewModel>();
        x.Refresh();
        Section = x;
    }

    [RelayCommand]
    private void OpenAudit()
    {
        if (!ShowAudit) return;
        var vm = _sp.GetRequiredService<AuditTrailViewModel>();
        vm.Refresh();
        Section = vm;
    }

    [RelayCommand]
    private void OpenUsers()
    {
        if (!ShowUsers) return;
        var vm = _sp.GetRequiredService<UsersViewModel>();
        vm.Refresh();
        Section = vm;
    }

    [RelayCommand]
    private void OpenAccount()
    {
        // Account has no permission guard, so it opens for any signed-in role.
        var vm = _sp.GetRequiredService<AccountViewModel>();
        vm.Refresh();
        Section = vm;
    }

    /// <summary>Unsubscribes from profile and theme notifications and detaches from the workspace bridge.</summary>
    public void DetachFromNavigation()
    {
        ProfileDisplayNotifications.Changed -= OnProfileDisplayChanged;
        _root.PropertyChanged -= OnRootPropertyChanged;
        _workspaceShell.Detach(this);
    }

    [RelayCommand]
    private void SignOut()
    {
        // The order matters: detach first, record the end while the session still exists, then
        // clear it and return to the prefilled login view.
        DetachFromNavigation();
        var s = _session.Current;
        if (s is not null)
            _auth.RecordSessionEnded(s, "Explicit sign out");
        _session.Clear();
        _root.ShowLoginPrefilled();
    }
}
