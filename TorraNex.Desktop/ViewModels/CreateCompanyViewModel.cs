/*
 * Create clears the old error, then asks the auth service to make a company with the typed name
 * for the session's user. A refusal shows the service's error and stops there. On success the
 * session's companies are reloaded with the new company's id, and only then is the root told,
 * through its login-success path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorraNex.Desktop.Services;

namespace TorraNex.Desktop.ViewModels;

/// <summary>Creates a company for the signed-in user (first company, or another one from Account) and makes it active.</summary>
public partial class CreateCompanyViewModel : ViewModelBase
{
    private readonly AuthAppService _auth;
    private readonly ISessionManager _session;
    private readonly RootViewModel _root;

    [ObservableProperty] private string _companyName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    /// <summary>
    /// True for both null and empty; NotifyPropertyChangedFor on ErrorMessage raises its change
    /// whenever the message changes.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public CreateCompanyViewModel(AuthAppService auth, ISessionManager session, RootViewModel root)
    {
        _auth = auth;
        _session = session;
        _root = root;
    }

    [RelayCommand]
    private void Create()
    {
        // Cleared first so an error from an earlier attempt does not stay on screen after this one
        // succeeds.
        ErrorMessage = null;
        var s = _session.Current!;
        var result = _auth.CreateCompanyForUser(s.UserId, CompanyName);
        if (!result.Ok)
        {
            ErrorMessage = result.Error;
            return;
        }

        _auth.ReloadSessionCompanies(s, result.NewCompanyId);
        _root.HandleLoginSuccess();
    }
}
