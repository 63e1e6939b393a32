/*
 * Picks which page the root view shows: sign-in, company creation, legal acceptance or the main
 * shell. Each page view model is resolved from the service provider when it is needed. After login
 * the checks run in order: a session without a company goes to company creation, a user who still
 * has terms to accept goes to legal acceptance, and everyone else reaches the shell. The class
 * also keeps the dark-mode toggle matched to the saved Theme preference. A suppression flag stops
 * values read back from storage from being saved again or reapplied.
 */
namespace TorraNex.Desktop.ViewModels;

using System;
using TorraNex.Desktop.Infrastructure;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

public partial class RootViewModel : ViewModelBase
{
    private readonly IServiceProvider _sp;
    private readonly AuthAppService _auth;
    private readonly ISessionManager _session;
    private readonly LegalAppService _legal;
    private readonly PreferencesService _prefs;

    /// <summary>True while restoring toggle state from saved preferences.</summary>
    private bool _suppressThemePersistence;

    [ObservableProperty]
    private ViewModelBase? _currentPage;

    /// <summary>True when the Dark theme is selected.</summary>
    [ObservableProperty]
    private bool _isDarkMode;

    public RootViewModel(
        IServiceProvider sp,
        AuthAppService auth,
        ISessionManager session,
        LegalAppService legal,
        PreferencesService prefs)
    {
        _sp = sp;
        _auth = auth;
        _session = session;
        _legal = legal;
        _prefs = prefs;

        // The flag is raised before IsDarkMode is assigned so that OnIsDarkModeChanged returns
        // early. The try/finally clears the flag even if reading or normalizing the preference
        // throws. Any stored value other than exactly "Dark" gives light mode.
        _suppressThemePersistence = true;
        try
        {
            var stored = ThemePreference.Normalize(_prefs.Get(PreferenceKeys.Theme));
            IsDarkMode = stored == "Dark";
        }
        finally
        {
            _suppressThemePersistence = false;
        }
    }

    /// <summary>Keeps the title-bar toggle aligned with <see cref="TorraNex.Desktop.Services.PreferencesService"/> after a theme is saved elsewhere.</summary>
    public void SyncThemeToggleFromSettings(bool darkMode)
    {
        // The theme was already saved and applied elsewhere, so the flag stops the change handler
        // from writing and applying it a second time.
        _suppressThemePersistence = true;
        IsDarkMode = darkMode;
        _suppressThemePersistence = false;
    }

    /// <summary>Initial login screen.</summary>
    public void Start() => ShowLoginPrefilled();

    /// <summary>Switches to sign-in with last-used fields prefilled (fresh <see cref="LoginViewModel"/>).</summary>
    public void ShowLoginPrefilled()
    {
        // An outgoing shell is detached from navigation before it is replaced by the login page.
        if (CurrentPage is MainShellViewModel shell)
            shell.DetachFromNavigation();

        var login = _sp.GetRequiredService<LoginViewModel>();
        login.LoadRemembered();
        CurrentPage = login;
    }

    /// <summary>Called after successful login.</summary>
    public void HandleLoginSuccess()
    {
        // The company check must come first, because the legal check needs GetRequiredCompanyId.
        var s = _session.Current;
        if (!s.HasCompany)
        {
            CurrentPage = _sp.GetRequiredService<CreateCompanyViewModel>();
            return;
        }

        var companyId = s.GetRequiredCompanyId();
        if (_legal.NeedsAcceptance(s.UserId, companyId))
        {
            CurrentPage = _sp.GetRequiredService<LegalAcceptanceViewModel>();
            return;
        }

        ShowMainShell();
    }

    public void ShowMainShell()
    {
        var shell = _sp.GetRequiredService<MainShellViewModel>();
        CurrentPage = shell;
    }

    /// <summary>Session ended — return to prefilled login.</summary>
    public void OnSessionInvalidated() => ShowLoginPrefilled();

    /// <summary>
    /// The toolkit calls this after IsDarkMode takes a new value. The choice is saved before the
    /// theme is applied.
    /// </summary>
    partial void OnIsDarkModeChanged(bool value)
    {
        if (_suppressThemePersistence)
            return;

        _prefs.Set(PreferenceKeys.Theme, value ? "Dark" : "Light");
        ThemeApplier.Apply(value ? "Dark" : "Light");
    }
}
