using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorraNex.Desktop.Legal;
using TorraNex.Desktop.Services;

namespace TorraNex.Desktop.ViewModels;

/// <summary>Sign-in page: sign in, create an account, show its recovery key once, reset the password with it.</summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly AuthAppService _auth;
    private readonly ISessionManager _session;
    private readonly PreferencesService _prefs;
    private readonly RootViewModel _root;

    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private bool _rememberMe;

    /// <summary>'\0' shows the password; the reveal button toggles it.</summary>
    [ObservableProperty] private char _passwordMaskChar = '•';

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsNotBusy))]
    private bool _isSigningIn;

    public bool IsBusy => IsSigningIn;
    public bool IsNotBusy => !IsSigningIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignInMode))]
    private bool _isRegisterMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignInMode))]
    private bool _isRecoveryKeyMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignInMode))]
    private bool _isResetMode;

    /// <summary>Enter in the e-mail or password box signs in only while the sign-in form is shown.</summary>
    public bool IsSignInMode => !IsRegisterMode && !IsRecoveryKeyMode && !IsResetMode;

    /// <summary>Sign-in and reset errors (both panels show it).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    [ObservableProperty] private string _registerEmail = string.Empty;
    [ObservableProperty] private string _registerPassword = string.Empty;
    [ObservableProperty] private string _registerConfirmPassword = string.Empty;
    [ObservableProperty] private bool _acceptTerms;
    [ObservableProperty] private bool _acceptPrivacy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRegisterError))]
    private string? _registerErrorMessage;

    public bool HasRegisterError => !string.IsNullOrEmpty(RegisterErrorMessage);

    /// <summary>Plaintext key of the account just created; only its hash is stored.</summary>
    [ObservableProperty] private string? _recoveryKey;

    [ObservableProperty] private string _resetRecoveryKey = string.Empty;
    [ObservableProperty] private string _resetNewPassword = string.Empty;

    public LoginViewModel(AuthAppService auth, ISessionManager session, PreferencesService prefs, RootViewModel root)
    {
        _auth = auth;
        _session = session;
        _prefs = prefs;
        _root = root;
    }

    /// <summary>Prefills the e-mail and the check box that the last sign-in stored (TryLogin clears them when remember-me was off).</summary>
    public void LoadRemembered()
    {
        RememberMe = _prefs.Get(PreferenceKeys.RememberMeEnabled) == "1";
        Email = _prefs.Get(PreferenceKeys.RememberUsername) ?? string.Empty;
    }

    /// <summary>Password hashing runs off the UI thread so the busy state shows; the session is set after it returns.</summary>
    [RelayCommand]
    private async Task SignIn()
    {
        ErrorMessage = null;
        IsSigningIn = true;
        try
        {
            SessionState? state = null;
            string? error = null;
            if (!await Task.Run(() => _auth.TryLogin(Email, Password, RememberMe, out state, out error)))
            {
                ErrorMessage = error;
                return;
            }

            _session.SetSession(state!);
            _root.HandleLoginSuccess();
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    [RelayCommand]
    private void Register()
    {
        RegisterErrorMessage = null;
        var result = _auth.RegisterUser(RegisterEmail, RegisterPassword, RegisterConfirmPassword, AcceptTerms, AcceptPrivacy);
        if (!result.Ok)
        {
            RegisterErrorMessage = result.Error;
            return;
        }

        RecoveryKey = result.RecoveryKeyPlaintext;
        Email = RegisterEmail.Trim();
        IsRegisterMode = false;
        IsRecoveryKeyMode = true;
    }

    /// <summary>Leaves the recovery key page; the key is cleared so it is not shown again.</summary>
    [RelayCommand]
    private void ContinueToSignIn()
    {
        RecoveryKey = null;
        IsRecoveryKeyMode = false;
    }

    /// <summary>Resets the password of the e-mail typed on the sign-in form.</summary>
    [RelayCommand]
    private void ResetPassword()
    {
        ErrorMessage = null;
        if (!_auth.TryResetPassword(Email, ResetRecoveryKey, ResetNewPassword, out var error))
        {
            ErrorMessage = error;
            return;
        }

        ResetRecoveryKey = string.Empty;
        ResetNewPassword = string.Empty;
        Password = string.Empty;
        IsResetMode = false;
    }

    [RelayCommand]
    private void ToggleRegisterMode()
    {
        RegisterErrorMessage = null;
        IsRegisterMode = !IsRegisterMode;
    }

    [RelayCommand]
    private void ToggleResetMode()
    {
        ErrorMessage = null;
        IsResetMode = !IsResetMode;
    }

    [RelayCommand]
    private void TogglePasswordVisibility() => PasswordMaskChar = PasswordMaskChar == '\0' ? '•' : '\0';

    [RelayCommand]
    private void OpenTermsOfService() => ShowDocument(LegalDocuments.TermsTitle, LegalDocuments.TermsBody);

    [RelayCommand]
    private void OpenPrivacyPolicy() => ShowDocument(LegalDocuments.PrivacyTitle, LegalDocuments.PrivacyBody);

    /// <summary>"contact" shows the Contact sections of both legal documents.</summary>
    [RelayCommand]
    private void OpenLink(string? target)
    {
        if (target == "contact")
            ShowDocument("Contact", ContactSection(LegalDocuments.TermsBody) + "\n\n" + ContactSection(LegalDocuments.PrivacyBody));
    }

    private static string ContactSection(string body) => body[body.IndexOf("10. Contact", StringComparison.Ordinal)..].Trim();

    private static void ShowDocument(string title, string body) =>
        new Window
        {
            Title = title,
            Width = 640,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new ScrollViewer
            {
                Content = new TextBlock { Text = title + "\n\n" + body.Trim(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) }
            }
        }.Show();
}
