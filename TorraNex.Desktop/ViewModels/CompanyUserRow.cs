namespace TorraNex.Desktop.ViewModels;

using System;
using TorraNex.Core.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// One member on the People page; picking a role in its dropdown applies it through the page.
/// </summary>
public partial class CompanyUserRow : ObservableObject
{
    private readonly UsersViewModel _page;

    /// <summary>True while the role is set without applying it (construction, undoing a refused change).</summary>
    private bool _suppressRoleApply;

    [ObservableProperty]
    private UserRole _role;

    [ObservableProperty]
    private bool _isRolePopupOpen;

    public CompanyUserRow(UsersViewModel page, Guid userId, string username, UserRole role, UserRole actorRole)
    {
        _page = page;
        UserId = userId;
        Username = username;
        // Only the owner may hand out the owner role or change the owner's row.
        RoleChoices = actorRole == UserRole.SuperUser ? OwnerRoleChoices : OtherRoleChoices;
        IsRoleEditable = actorRole == UserRole.SuperUser || role != UserRole.SuperUser;
        ShowRole(role);
    }

    public Guid UserId { get; }

    public string Username { get; }

    public UserRole[] RoleChoices { get; }

    // Shared arrays: a grid row reused for another member keeps the same choice list, so its role
    // picker does not carry the previous member's pick over into the new row's Role.
    private static readonly UserRole[] OwnerRoleChoices = [UserRole.Operator, UserRole.Admin, UserRole.SuperUser];
    private static readonly UserRole[] OtherRoleChoices = [UserRole.Operator, UserRole.Admin];

    public bool IsRoleEditable { get; }

    public string RoleDisplayLabel => UserRoleWorkspaceLabel.Format(Role);

    /// <summary>Sets the role without applying it: for construction and for putting back a pick.</summary>
    private void ShowRole(UserRole role)
    {
        _suppressRoleApply = true;
        Role = role;
        _suppressRoleApply = false;
    }

    [RelayCommand]
    private void ToggleRolePopup() => IsRolePopupOpen = !IsRolePopupOpen;

    partial void OnRoleChanged(UserRole oldValue, UserRole newValue)
    {
        OnPropertyChanged(nameof(RoleDisplayLabel));
        if (_suppressRoleApply)
            return;

        // A read-only row (the owner's, for an admin) applies no pick: when the page reloads, the
        // hidden picker of a grid row reused from another member can write one.
        if (!IsRoleEditable)
        {
            ShowRole(oldValue);
            return;
        }

        IsRolePopupOpen = false;
        try
        {
            // On success the page reloads its member rows, replacing this one.
            _page.ApplyUserRoleChange(UserId, newValue);
        }
        catch (Exception ex)
        {
            // A refused change puts the previous role back and shows the reason on the page.
            ShowRole(oldValue);
            _page.SetUsersPageMessage(ex.Message);
        }
    }
}
