/*
 * Loads the account page from the session and per-user preferences and saves edits back as they
 * happen. The _loading flag stops the property-change hooks from saving names or switching culture
 * while Refresh fills in stored values. A name edit marks the profile pending and restarts a
 * single 500 ms timer whose tick writes both trimmed names and raises a profile-display
 * notification. Choosing a language switches the UI culture and re-announces every property so the
 * labels are read again.
 */
using Avalonia.Threading;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// Account page: profile name, password, language and (in AccountViewModel.Companies.cs) the
/// user's companies.
/// </summary>
public partial class AccountViewModel : ViewModelBase
{
    private readonly IServiceProvider _sp;
    private readonly ISessionManager _session;
    private readonly AuthAppService _auth;
    private readonly UiCultureService _ui;
    private readonly PreferencesService _prefs;
    private readonly CompanyWorkspaceAppService _companies;
    private readonly WorkspaceShellBridge _workspaceShell;
    private readonly RootViewModel _root;

    /// <summary>True while Refresh loads stored values, so loading neither saves nor applies them.</summary>
    private bool _loading;

    /// <summary>Profile edits wait for a short pause in typing before they are saved.</summary>
    private DispatcherTimer? _profileSaveTimer;
    /// <summary>
    /// Set by each name edit and cleared when the names are saved, so a flush with no pending edit
    /// writes nothing.
    /// </summary>
    private bool _profileSavePending;

    [ObservableProperty] private string _firstName = "";
    [ObservableProperty] private string _lastName = "";
    [ObservableProperty] private string _currentPassword = "";
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private string? _passwordStatusMessage;
    [ObservableProperty] private bool _passwordStatusIsError;
    [ObservableProperty] private string? _selectedLanguage;

    public AccountViewModel(
        IServiceProvider sp,
        ISessionManager session,
        AuthAppService auth,
        UiCultureService ui,
        PreferencesService prefs,
        CompanyWorkspaceAppService companies,
        WorkspaceShellBridge workspaceShell,
        RootViewModel root)
    {
        _sp = sp;
        _session = session;
        _auth = auth;
        _ui = ui;
        _prefs = prefs;
        _companies = companies;
        _workspaceShell = workspaceShell;
        _root = root;
    }

    /// <summary>
    /// Empty when no session is active.
    /// </summary>
    public string Email => _session.Current?.Username ?? "";

    /// <summary>
    /// Each label is read through _ui.T on every get, so raising its change notification is enough
    /// to translate it again.
    /// </summary>
    public string BadgeText => _ui.T("Account");
    public string SignedInAsText => string.Format(_ui.T("AccountSignedInAs"), Email);
    public string SubtitleText => _ui.T("AccountSubtitle");
    public string ProfileHeading => _ui.T("AccountProfileHeading");
    public string EmailLabel => _ui.T("AccountEmailLabel");
    public string FirstNameLabel => _ui.T("AccountFirstNameLabel");
    public string LastNameLabel => _ui.T("AccountLastNameLabel");
    public string FirstNamePlaceholder => _ui.T("AccountNameOptional");
    public string LastNamePlaceholder => _ui.T("AccountNameOptional");
    public string NameHintText => _ui.T("AccountNameHint");
    public string PasswordHeading => _ui.T("AccountPasswordHeading");
    public string CurrentPasswordLabel => _ui.T("AccountCurrentPasswordLabel");
    public string NewPasswordLabel => _ui.T("AccountNewPasswordLabel");
    public string ConfirmPasswordLabel => _ui.T("AccountConfirmPasswordLabel");
    public string ChangePasswordButtonText => _ui.T("AccountChangePasswordButton");
    public string LanguageHeading => _ui.T("AccountLanguageHeading");
    public string LanguageLabel => _ui.T("AccountLanguageLabel");
    public string DataHeading => _ui.T("AccountDataHeading");
    public string DataDescriptionText => string.Format(_ui.T("AccountDataDescription"), AppPaths.DatabasePath);

    /// <summary>Cultures that Strings has resources for: its neutral (English) set and German.</summary>
    public string[] Languages { get; } = ["en", "de"];

    /// <summary>Loads the page from the session and stored preferences.</summary>
    public void Refresh()
    {
        // The session is dereferenced with s! below, so Refresh expects a signed-in user.
        var s = _session.Current;
        _loading = true;
        try
        {
            // Names are stored per user id; a missing preference shows as an empty field.
            FirstName = _prefs.Get(PreferenceKeys.ProfileFirstName(s!.UserId)) ?? "";
            LastName = _prefs.Get(PreferenceKeys.ProfileLastName(s.UserId)) ?? "";
            var saved = _prefs.Get(PreferenceKeys.Culture);
            // Example: a stored "fr" is not listed, so "en" is selected.
            SelectedLanguage = Languages.FirstOrDefault(l => l == saved) ?? Languages[0];
        }
        finally
        {
            // The flag is cleared even if a read throws, so later edits still save.
            _loading = false;
        }

        // Passwords entered earlier never survive a reload of the page.
        CurrentPassword = NewPassword = ConfirmPassword = "";
        PasswordStatusMessage = null;
        CompanyStatusMessage = null;
        // Email is computed from the session rather than stored, so its change is announced by
        // hand along with the text that uses it.
        OnPropertyChanged(nameof(Email));
        OnPropertyChanged(nameof(SignedInAsText));
        RefreshCompanyRowsOnly();
    }

    partial void OnFirstNameChanged(string value) => QueueProfileAutoSave();

    partial void OnLastNameChanged(string value) => QueueProfileAutoSave();

    private void QueueProfileAutoSave()
    {
        if (_loading)
            return;
        _profileSavePending = true;
        if (_profileSaveTimer is null)
        {
            // Created on the first edit and reused afterwards; a DispatcherTimer ticks on the UI
            // thread.
            _profileSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _profileSaveTimer.Tick += (_, _) => FlushPendingProfileAutoSave();
        }

        // Each keystroke restarts the wait.
        _profileSaveTimer.Stop();
        _profileSaveTimer.Start();
    }

    /// <summary>Saves a profile edit still waiting for its timer (the shell calls this when the page is left).</summary>
    public void FlushPendingProfileAutoSave()
    {
        // The timer is stopped first because a DispatcherTimer keeps firing every interval until
        // stopped.
        _profileSaveTimer?.Stop();
        var s = _session.Current;
        // With no pending edit or no session nothing is written, though the timer has already been
        // stopped.
        if (!_profileSavePending || s is null)
            return;
        // Cleared before writing, so a second flush finds nothing left to save.
        _profileSavePending = false;
        _prefs.Set(PreferenceKeys.ProfileFirstName(s.UserId), FirstName.Trim());
        _prefs.Set(PreferenceKeys.ProfileLastName(s.UserId), LastName.Trim());
        // Raised only after both names are stored, so listeners read the new values.
        ProfileDisplayNotifications.RaiseChanged();
    }

    [RelayCommand]
    private void ChangePassword()
    {
        var s = _session.Current;
        // The error flag is set before the message so the right line shows when it appears.
        if (_auth.TryChangePassword(s!.UserId, CurrentPassword, NewPassword, ConfirmPassword, out var error))
        {
            // The fields are cleared only on success; after a failure the entered text stays so it
            // can be corrected.
            CurrentPassword = NewPassword = ConfirmPassword = "";
            PasswordStatusIsError = false;
            PasswordStatusMessage = _ui.T("AccountPasswordChanged");
        }
        else
        {
            PasswordStatusIsError = true;
            PasswordStatusMessage = error;
        }
    }

    partial void OnSelectedLanguageChanged(string? value)
    {
        if (_loading || value is null)
            return;
        // The culture changes before the notification below, so the bindings read the new
        // language.
        _ui.SetCulture(value);
        // Every label on the page is read again in the new language.
        OnPropertyChanged(string.Empty);
        RefreshCompanyRowsOnly();
    }
}
