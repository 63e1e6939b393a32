/*
 * Tests the company members page with two registered users: one without a company, and an owner
 * whose session is current. Members are found by search, added with a role, changed by writing a
 * row's Role and removed by command. The tests check the role rules an owner and an admin meet,
 * and that the session's roles follow an ownership transfer.
 */
using TorraNex.Core.Enums;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Tests;

public sealed class UsersTests : IDisposable
{
    private readonly TestApp _app = new();
    private readonly SessionState _owner;
    private readonly Guid _bob;

    public UsersTests()
    {
        // The owner signs up last, so the owner's session is current when a page is built.
        _bob = _app.SignUp("bob@example.com", null).UserId;
        _owner = _app.SignUp("alice@example.com");
    }

    public void Dispose() => _app.Dispose();

    private UsersViewModel Page()
    {
        var vm = _app.Get<UsersViewModel>();
        vm.Refresh();
        return vm;
    }

    /// <summary>
    /// The search selects the single matching user, as the first test shows, and the invite command
    /// adds that user with the chosen role.
    /// </summary>
    private void Add(UsersViewModel vm, string query, UserRole role)
    {
        vm.UserSearchQuery = query;
        vm.InviteRole = role;
        vm.InviteSelectedUserCommand.Execute(null);
    }

    private static CompanyUserRow Row(UsersViewModel vm, string email) => vm.MemberRows.Single(r => r.Username == email);

    [Fact]
    public void Owner_finds_adds_changes_and_removes_a_member()
    {
        var vm = Page();
        // The search ignores case and matches part of the e-mail; the single result is selected at
        // once.
        vm.UserSearchQuery = "BOB@";
        Assert.Equal("bob@example.com", Assert.Single(vm.SearchResults).Email);
        Assert.Equal(_bob, vm.SelectedSearchUser!.UserId);
        vm.InviteRole = UserRole.Operator;
        vm.InviteSelectedUserCommand.Execute(null);
        Assert.Equal(UserRole.Operator, Row(vm, "bob@example.com").Role);
        Assert.Equal("User added to the company.", vm.StatusMessage);

        // Members already in the company are no longer found.
        vm.UserSearchQuery = "example";
        Assert.Empty(vm.SearchResults);

        // Setting a member row's Role applies the change; no save command is run.
        Row(vm, "bob@example.com").Role = UserRole.Admin;
        Assert.Equal(UserRole.Admin, Row(vm, "bob@example.com").Role);

        vm.RemoveMemberCommand.Execute(Row(vm, "bob@example.com"));
        Assert.DoesNotContain(vm.MemberRows, r => r.UserId == _bob);
        Assert.Equal("User removed from the company.", vm.StatusMessage);
    }

    [Fact]
    public void Admin_cannot_make_an_owner_nor_touch_the_owner_row()
    {
        _app.SignUp("carol@example.com", null);
        _app.Get<ISessionManager>().SetSession(_owner);
        var vm = Page();
        // The owner adds one user as admin and one as operator. The admin then signs in, and its
        // session is pointed at the owner's company before the page is rebuilt for that admin.
        Add(vm, "bob@", UserRole.Admin);
        Add(vm, "carol@", UserRole.Operator);

        var auth = _app.Get<AuthAppService>();
        Assert.True(auth.TryLogin("bob@example.com", TestApp.Password, false, out var bob, out _));
        auth.ReloadSessionCompanies(bob!, _owner.ActiveCompanyId);
        _app.Get<ISessionManager>().SetSession(bob!);
        vm = Page();

        var owner = Row(vm, "alice@example.com");
        Assert.False(owner.IsRoleEditable);
        // A pick written into the read-only owner row is put back without a call or a message.
        owner.Role = UserRole.Operator;
        // The owner row keeps SuperUser, which is the role the owner shows.
        Assert.Equal(UserRole.SuperUser, owner.Role);
        Assert.Null(vm.StatusMessage);
        // An admin is not offered SuperUser for other members, and the service itself refuses an
        // admin's change to the owner.
        Assert.DoesNotContain(UserRole.SuperUser, Row(vm, "carol@example.com").RoleChoices);
        Assert.Throws<InvalidOperationException>(() => _app.Get<UserAdminAppService>()
            .SetRole(_owner.ActiveCompanyId!.Value, bob!.UserId, UserRole.Admin, owner.UserId, UserRole.Admin));

        // A refused pick puts the row back and shows the reason on the page.
        var carol = Row(vm, "carol@example.com");
        carol.Role = UserRole.SuperUser;
        Assert.Equal(UserRole.Operator, carol.Role);
        Assert.Equal("Only the company owner can transfer ownership.", vm.StatusMessage);
    }

    [Fact]
    public void Owner_rules_transfer_demotes_previous_owner_and_the_only_owner_stays()
    {
        var shell = _app.Get<MainShellViewModel>();
        shell.OpenUsersCommand.Execute(null);
        var vm = Assert.IsType<UsersViewModel>(shell.Section);
        Add(vm, "bob@", UserRole.Operator);

        // Removing the only owner is refused and both members stay.
        vm.RemoveMemberCommand.Execute(Row(vm, "alice@example.com"));
        Assert.Equal("Transfer ownership to another member before removing the owner.", vm.StatusMessage);
        Assert.Equal(2, vm.MemberRows.Count);

        // Giving another member SuperUser transfers ownership without a message, and the former
        // owner is demoted to Admin.
        Row(vm, "bob@example.com").Role = UserRole.SuperUser;
        Assert.Null(vm.StatusMessage);
        Assert.Equal(UserRole.SuperUser, Row(vm, "bob@example.com").Role);
        Assert.Equal(UserRole.Admin, Row(vm, "alice@example.com").Role);

        // The session's roles are reloaded at once: the former owner acts as an admin.
        Assert.Equal(UserRole.Admin, _owner.ActiveRole);
        Assert.Equal(UserRole.Admin, shell.SelectedCompany!.Role);
        // Once demoted, the former owner's row no longer offers SuperUser, and the new owner's row
        // is read-only to this session.
        Assert.DoesNotContain(UserRole.SuperUser, Row(vm, "alice@example.com").RoleChoices);
        Assert.False(Row(vm, "bob@example.com").IsRoleEditable);
    }
}
