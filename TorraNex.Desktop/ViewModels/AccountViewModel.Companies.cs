/*
 * Shows the current session's companies as rows on the account page and lets the user switch,
 * leave, delete or add a company. RefreshCompanyRowsOnly rebuilds every row from the session,
 * marking the active company and deciding per row which actions are offered. Leave and delete go
 * through the company service. On success both call AfterCompanyRemoved, which syncs the shell,
 * rebuilds the rows and shows a success message. Failures show the service's error text through
 * the shared status properties.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using TorraNex.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// Data for one row in the companies panel of the Account page.
/// </summary>
public sealed class AccountCompanyRow
{
    public required Services.CompanyChoice Company { get; init; }
    public required string RoleLabel { get; init; }
    public bool IsActive { get; init; }

    /// <summary>
    /// Empty for inactive rows, so only the active company's row shows a badge.
    /// </summary>
    public string ActiveBadgeText { get; init; } = "";
    public bool CanDeleteCompany { get; init; }
    public bool CanLeaveCompany { get; init; }
}

public partial class AccountViewModel
{
    /// <summary>
    /// The message and its error flag are always set together by SetCompanyStatus, so the view can
    /// style the text as error or success.
    /// </summary>
    [ObservableProperty] private string? _companyStatusMessage;
    [ObservableProperty] private bool _companyStatusIsError;

    /// <summary>One row per company of the session.</summary>
    public ObservableCollection<AccountCompanyRow> Companies { get; } = new();

    public string CompaniesHeading => _ui.T("AccountCompaniesHeading");
    public string AddCompanyButtonText => _ui.T("AccountAddCompany");
    public string SwitchCompanyButtonText => _ui.T("AccountSwitchCompany");
    public string LeaveCompanyButtonText => _ui.T("AccountLeaveCompany");
    public string DeleteCompanyButtonText => _ui.T("AccountDeleteCompany");

    /// <summary>
    /// Clears and rebuilds the whole list rather than patching it; with no session the list stays
    /// empty. Example: a session with three companies whose active id matches the second gives
    /// three rows, and only the second has IsActive true and the badge text.
    /// </summary>
    public void RefreshCompanyRowsOnly()
    {
        Companies.Clear();
        var s = _session.Current;
        if (s is null)
            return;
        foreach (var c in s.Companies)
        {
            var active = c.Id == s.ActiveCompanyId;
            Companies.Add(new AccountCompanyRow
            {
                Company = c,
                RoleLabel = UserRoleWorkspaceLabel.Format(c.Role),
                IsActive = active,
                ActiveBadgeText = active ? _ui.T("AccountActiveBadge") : "",
                // Only the owner may delete; leaving follows the service's own rules.
                CanDeleteCompany = c.OwnerUserId == s.UserId,
                CanLeaveCompany = _companies.CanShowLeaveCompany(s.UserId, c.Id, c.Role, c.OwnerUserId),
            });
        }
    }

    private void SetCompanyStatus(string? message, bool isError)
    {
        CompanyStatusIsError = isError;
        CompanyStatusMessage = message;
    }

    [RelayCommand]
    private void SwitchCompany(AccountCompanyRow? row)
    {
        if (row is null)
            return;
        // On success the shell reopens the account page for the new company.
        if (!_workspaceShell.TryActivateCompany(row.Company.Id))
            SetCompanyStatus(_ui.T("AccountSwitchFailed"), true);
    }

    [RelayCommand]
    private void LeaveCompany(AccountCompanyRow? row)
    {
        if (row is null)
            return;
        // Assumes a session is present, since rows are only built from one.
        if (!_companies.TryLeaveCompany(_session.Current!.UserId, row.Company.Id, out var error))
        {
            SetCompanyStatus(error, true);
            return;
        }

        // The row's company name fills the localized success message.
        AfterCompanyRemoved(string.Format(_ui.T("AccountCompanyLeft"), row.Company.Name));
    }

    [RelayCommand]
    private async Task DeleteCompany(AccountCompanyRow? row)
    {
        if (row is null)
            return;
        // The owner window is null outside a classic desktop lifetime and is passed to the dialog
        // as is.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var confirmed = await ConfirmDialog.AskAsync(
            owner,
            _ui.T("AccountDeleteCompanyTitle"),
            string.Format(_ui.T("AccountDeleteCompanyConfirm"), row.Company.Name),
            DeleteCompanyButtonText,
            _ui.T("AccountCancel"));
        // Cancelling changes nothing and sets no status message.
        if (!confirmed)
            return;

        if (!_companies.TryDeleteCompanyAsOwner(_session.Current!.UserId, row.Company.Id, out var error))
        {
            SetCompanyStatus(error, true);
            return;
        }

        AfterCompanyRemoved(string.Format(_ui.T("AccountCompanyDeleted"), row.Company.Name));
    }

    /// <summary>The shell reloads the session's companies (falling back to another when the active one went), then the rows follow.</summary>
    private void AfterCompanyRemoved(string message)
    {
        // Must run before the refresh so the rows are rebuilt from the reloaded session rather
        // than the stale company list.
        _workspaceShell.SyncWorkspacesAfterDbChange();
        RefreshCompanyRowsOnly();
        SetCompanyStatus(message, false);
    }

    [RelayCommand]
    private void AddCompany()
    {
        // The shell is replaced by the create-company page, as sign-in does when no company exists.
        FlushPendingProfileAutoSave();
        // The outgoing shell is detached from navigation before the page is replaced.
        if (_root.CurrentPage is MainShellViewModel shell)
            shell.DetachFromNavigation();
        _root.CurrentPage = _sp.GetRequiredService<CreateCompanyViewModel>();
    }
}
