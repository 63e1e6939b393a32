using TorraNex.Desktop.ViewModels;

namespace TorraNex.Desktop.Services;

/// <summary>
/// Lets secondary windows (for example Account) activate another company workspace in the shell.
/// </summary>
public sealed class WorkspaceShellBridge
{
    private MainShellViewModel? _shell;

    /// <summary>
    /// Only one shell is tracked; a later Attach replaces the earlier one.
    /// </summary>
    public void Attach(MainShellViewModel shell) => _shell = shell;

    /// <summary>
    /// Detaches only if this exact shell is the one attached, so an old shell closing cannot clear
    /// a newer one.
    /// </summary>
    public void Detach(MainShellViewModel shell)
    {
        if (ReferenceEquals(_shell, shell))
        {
            _shell = null;
        }
    }

    /// <summary>
    /// Returns false when no shell is attached, as well as when the shell declines the switch.
    /// </summary>
    public bool TryActivateCompany(Guid companyId) =>
        _shell?.TryActivateCompany(companyId) == true;

    /// <summary>Switches the content area to the catalog item list (if the shell is open).</summary>
    public void NavigateToCatalogItems() => _shell?.NavigateToCatalogItems();

    public void SyncWorkspacesAfterDbChange() => _shell?.SyncWorkspacesAfterDbChange();

    public void RefreshOpenAccountCompanyList() => _shell?.RefreshOpenAccountCompanyList();
}
