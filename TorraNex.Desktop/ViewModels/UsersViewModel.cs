/*
 * Runs the company members page. It lists memberships, searches registered accounts outside the
 * company as the query changes, and adds a chosen account with a role. It can also change a
 * member's role or remove a member. Each action passes the company id, the caller's id and the
 * caller's role to UserAdminAppService, then calls Refresh to rebuild the member and search lists.
 * Failures are shown in StatusMessage. Two popup flags drive the match list and the role picker.
 */
namespace TorraNex.Desktop.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using TorraNex.Core.Enums;
using TorraNex.Core.Security;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// Gives role display text. SuperUser is shown as "Owner", and any role not listed falls back to
/// its enum name.
/// </summary>
internal static class UserRoleWorkspaceLabel
{
    public static string Format(UserRole role) =>
        role switch
        {
            UserRole.SuperUser => "Owner",
            UserRole.Admin => "Admin",
            UserRole.Operator => "Operator",
            _ => role.ToString()
        };
}

public partial class UsersViewModel : ViewModelBase
{
    private readonly ISessionManager _session;
    private readonly UserAdminAppService _users;
    private readonly WorkspaceShellBridge _workspaceShell;

    /// <summary>Registered accounts not already in the workspace; updates as user types.</summary>
    public ObservableCollection<UserSearchHit> SearchResults { get; } = new();

    [ObservableProperty]
    private string _userSearchQuery = "";

    [ObservableProperty]
    private UserSearchHit? _selectedSearchUser;

    [ObservableProperty]
    private UserRole _inviteRole = UserRole.Operator;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isInviteUserPopupOpen;

    [ObservableProperty]
    private bool _isInviteRolePopupOpen;

    public UsersViewModel(ISessionManager session, UserAdminAppService users, WorkspaceShellBridge workspaceShell)
    {
        _session = session;
        _users = users;
        _workspaceShell = workspaceShell;
    }

    /// <summary>
    /// Only a SuperUser caller may grant SuperUser. With no session the choices are Operator and
    /// Admin. A new array is built on each read.
    /// </summary>
    public UserRole[] InviteRoleChoices
    {
        get
        {
            var s = _session.Current;
            if (s is null)
                return [UserRole.Operator, UserRole.Admin];

            return s.ActiveRole == UserRole.SuperUser
                ? [UserRole.Operator, UserRole.Admin, UserRole.SuperUser]
                : [UserRole.Operator, UserRole.Admin];
        }
    }

    public void Refresh()
    {
        StatusMessage = null;
        var s = _session.Current;
        if (!Permissions.CanManageUsers(s.ActiveRole))
        {
            MemberRows.Clear();
            SearchResults.Clear();
            SelectedSearchUser = null;
            IsInviteUserPopupOpen = false;
            IsInviteRolePopupOpen = false;
            StatusMessage = "Not allowed.";
            return;
        }

        // Raising this change makes bindings re-read the choices, since the caller's role may have
        // changed.
        OnPropertyChanged(nameof(InviteRoleChoices));
        var invite = InviteRoleChoices;
        // A role the caller can no longer grant falls back to Operator. For example, a stored
        // SuperUser choice under an Admin caller resets.
        if (!invite.Contains(InviteRole))
            InviteRole = UserRole.Operator;

        MemberRows.Clear();
        foreach (var m in _users.ListMemberships(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole))
            MemberRows.Add(new CompanyUserRow(this, m.UserId, m.Username, m.Role, s.ActiveRole));

        // Search runs last, so accounts that just joined drop out of the matches.
        RebuildSearchResults();
    }

    private void RebuildSearchResults()
    {
        var s = _session.Current;
        if (s is null || !Permissions.CanManageUsers(s.ActiveRole))
        {
            SearchResults.Clear();
            SelectedSearchUser = null;
            return;
        }

        // A trimmed query under two characters clears results without a service call. For example,
        // " a " trims to "a", which has length 1.
        var q = UserSearchQuery.Trim();
        if (q.Length < 2)
        {
            SearchResults.Clear();
            SelectedSearchUser = null;
            IsInviteUserPopupOpen = false;
            return;
        }

        try
        {
            var hits = _users.SearchRegisteredUsersNotInCompany(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, q);
            SearchResults.Clear();
            foreach (var h in hits)
                SearchResults.Add(h);

            // A single hit is selected automatically, so it can be invited without opening the
            // popup. With several hits, an earlier selection is kept only if it is still among
            // them.
            if (hits.Count == 1)
            {
                SelectedSearchUser = hits[0];
                IsInviteUserPopupOpen = false;
            }
            else
            {
                if (SelectedSearchUser is { } cur && !SearchResults.Contains(cur))
                    SelectedSearchUser = null;

                if (hits.Count == 0)
                {
                    SelectedSearchUser = null;
                    IsInviteUserPopupOpen = false;
                }
                else
                    IsInviteUserPopupOpen = true;
            }
        }
        catch (Exception ex)
        {
            // Any search failure clears the results and selection and shows the error text.
            SearchResults.Clear();
            SelectedSearchUser = null;
            IsInviteUserPopupOpen = false;
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// This runs on every query change, including the reset to "" after an invite, which then
    /// clears the results.
    /// </summary>
    partial void OnUserSearchQueryChanged(string value)
    {
        RebuildSearchResults();
    }

    /// <summary>
    /// Picking a match closes the match popup. Clearing the selection leaves the popup as it is.
    /// </summary>
    partial void OnSelectedSearchUserChanged(UserSearchHit? value)
    {
        if (value is not null)
            IsInviteUserPopupOpen = false;
    }

    partial void OnInviteRoleChanged(UserRole value)
    {
        IsInviteRolePopupOpen = false;
    }

    [RelayCommand]
    private void ToggleInviteRolePopup()
    {
        IsInviteRolePopupOpen = !IsInviteRolePopupOpen;
    }

    [RelayCommand]
    private void InviteSelectedUser()
    {
        StatusMessage = null;
        var s = _session.Current;
        // With exactly one hit a user is always auto-selected, so here the count is zero or above
        // one.
        if (SelectedSearchUser is not { } pick)
        {
            StatusMessage = SearchResults.Count > 1
                ? "Choose a user from the matches below your search."
                : "No matching account, or narrow your search to one match.";
            return;
        }

        try
        {
            _users.AddRegisteredMember(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, pick.UserId, InviteRole);
            // Clearing the query triggers RebuildSearchResults, which empties the matches.
            UserSearchQuery = "";
            SelectedSearchUser = null;
            SearchResults.Clear();
            InviteRole = UserRole.Operator;
            Refresh();
            // The status is set after Refresh because Refresh first sets StatusMessage to null.
            StatusMessage = "User added to the company.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Exceptions from SetRole are not caught here and reach the caller. Workspaces are synced
    /// before the page reloads.
    /// </summary>
    internal void ApplyUserRoleChange(Guid targetUserId, UserRole newRole)
    {
        StatusMessage = null;
        var s = _session.Current;
        _users.SetRole(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, targetUserId, newRole);
        _workspaceShell.SyncWorkspacesAfterDbChange();
        Refresh();
    }

    internal void SetUsersPageMessage(string? message)
    {
        StatusMessage = message;
    }

    public ObservableCollection<CompanyUserRow> MemberRows { get; } = new();

    [RelayCommand]
    private void RemoveMember(CompanyUserRow? row)
    {
        // A null row does nothing.
        if (row is null)
            return;

        StatusMessage = null;
        var s = _session.Current;
        try
        {
            _users.RemoveUserFromCompany(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, row.UserId);
            Refresh();
            // This is set after Refresh for the same reason as the invite message.
            StatusMessage = "User removed from the company.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
