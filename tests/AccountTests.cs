/*
 * Tests for the account page view model and the company membership services it calls. Each test
 * gets its own TestApp, which is disposed afterwards. Tests sign users up and resolve view models
 * and services from the app. They then act through commands and properties, and check the view
 * model state, stored preferences or the database directly. The class sits in a non-parallel
 * collection because one test switches the process-wide UI culture. A shared helper puts a second
 * user into the first user's company and reloads that user's session onto it.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorraNex.Core.Entities;
using TorraNex.Core.Enums;
using TorraNex.Data;
using TorraNex.Desktop;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Tests;

/// <summary>The UI culture is the process's: the tests that change it run alone.</summary>
[CollectionDefinition("UI culture", DisableParallelization = true)]
public sealed class UiCultureCollection;

/// <summary>
/// Membership in this collection keeps the German culture switch from racing other collections that
/// read CurrentUICulture.
/// </summary>
[Collection("UI culture")]
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test starts with a fresh
    /// app.
    /// </summary>
    private readonly TestApp _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Returns the page already refreshed, so its lists and status fields reflect the current
    /// session.
    /// </summary>
    private AccountViewModel Page()
    {
        var vm = _app.Get<AccountViewModel>();
        vm.Refresh();
        return vm;
    }

    /// <summary>Bob joins Alice's company "Acme" as <paramref name="role"/>; the session is Bob's, on Acme.</summary>
    private (SessionState Alice, SessionState Bob) BobJoinsAcme(UserRole role)
    {
        var alice = _app.SignUp("alice@example.com");
        var bob = _app.SignUp("bob@example.com", "Bobco");
        // The first user's sign-up gave a company; its id is the company the second user joins.
        var acme = alice.ActiveCompanyId!.Value;
        // The first user acts with SuperUser rights to add the second user as a registered member.
        _app.Get<UserAdminAppService>().AddRegisteredMember(acme, alice.UserId, UserRole.SuperUser, bob.UserId, role);
        // Passing the company id makes it the second user's active company for the pages that
        // follow.
        _app.Get<AuthAppService>().ReloadSessionCompanies(bob, acme);
        return (alice, bob);
    }

    [Fact]
    public void Password_change_refuses_a_wrong_current_password_and_then_signs_in_with_the_new_one()
    {
        _app.SignUp("alice@example.com");
        var vm = Page();
        // A wrong current password must be refused with the error flag and this message.
        vm.CurrentPassword = "wrong";
        vm.NewPassword = vm.ConfirmPassword = "Changed-456";
        vm.ChangePasswordCommand.Execute(null);
        Assert.True(vm.PasswordStatusIsError);
        Assert.Equal("Current password is incorrect.", vm.PasswordStatusMessage);

        // Only the current password is corrected; the new and confirm fields keep their values
        // from the refused try.
        vm.CurrentPassword = TestApp.Password;
        vm.ChangePasswordCommand.Execute(null);
        Assert.False(vm.PasswordStatusIsError);

        // Signing in through the service shows that the change reached storage: the new password
        // works and the old one fails.
        var auth = _app.Get<AuthAppService>();
        Assert.True(auth.TryLogin("alice@example.com", "Changed-456", false, out _, out _));
        Assert.False(auth.TryLogin("alice@example.com", TestApp.Password, false, out _, out _));
    }

    [Fact]
    public void Profile_name_is_stored_and_announced()
    {
        var s = _app.SignUp("alice@example.com");
        var vm = Page();
        var raised = 0;
        // The event is static, so the handler is removed in finally and a failed assertion cannot
        // leave it attached for other tests.
        void OnChanged() => raised++;
        ProfileDisplayNotifications.Changed += OnChanged;
        try
        {
            // The trailing space checks trimming: the stored first name is expected without it.
            vm.FirstName = "Ada ";
            vm.LastName = "Lovelace";
            // Flushing runs the pending auto-save now, so the stored values and the notification
            // can be checked synchronously.
            vm.FlushPendingProfileAutoSave();
        }
        finally
        {
            ProfileDisplayNotifications.Changed -= OnChanged;
        }

        var prefs = _app.Get<PreferencesService>();
        Assert.Equal("Ada", prefs.Get(PreferenceKeys.ProfileFirstName(s.UserId)));
        Assert.Equal("Lovelace", prefs.Get(PreferenceKeys.ProfileLastName(s.UserId)));
        // Two field edits must produce exactly one announcement.
        Assert.Equal(1, raised);
    }

    [Fact]
    public void Picking_German_stores_it_turns_the_labels_German_and_the_next_start_applies_it_again()
    {
        _app.SignUp("alice@example.com");
        var vm = Page();
        try
        {
            // Setting the selected language alone stores the preference and switches the labels;
            // no save command is run.
            vm.SelectedLanguage = vm.Languages.Single(l => l == "de");
            Assert.Equal("de", _app.Get<PreferencesService>().Get(PreferenceKeys.Culture));
            Assert.Equal("Anzeigesprache", vm.LanguageLabel);

            // The culture goes back to English first, so the next check proves that the saved
            // value sets German, not a leftover culture.
            _app.Get<UiCultureService>().ApplyUiCulture("en");
            // A second composition over the same database file acts as the next app start.
            using var next = AppComposition.Build(_app.DatabasePath);
            next.GetRequiredService<UiCultureService>().ApplySavedCulture();
            Assert.Equal("de", CultureInfo.CurrentUICulture.Name);
            // The page built before the restart reads German, so this label follows the current UI
            // culture when it is read.
            Assert.Equal("Konto", vm.BadgeText);
        }
        finally
        {
            // The UI culture is process-wide, so English is restored even when an assertion fails.
            _app.Get<UiCultureService>().ApplyUiCulture("en");
        }
    }

    [Fact]
    public void Member_leaves_from_the_page_but_an_only_super_user_cannot()
    {
        var (alice, bob) = BobJoinsAcme(UserRole.Admin);
        var acme = alice.ActiveCompanyId!.Value;
        var vm = Page();
        // As Admin, the second user may leave the first user's company but not delete it; only
        // their own company offers delete.
        var row = vm.Companies.Single(r => r.Company.Id == acme);
        Assert.True(row.CanLeaveCompany);
        Assert.False(row.CanDeleteCompany);
        Assert.True(vm.Companies.Single(r => r.Company.Name == "Bobco").CanDeleteCompany);

        vm.LeaveCompanyCommand.Execute(row);
        Assert.False(vm.CompanyStatusIsError);
        // Syncing loads the stored memberships into the session so the departure shows in its
        // company list.
        _app.Get<AuthAppService>().SyncSessionCompaniesPreserveSelection(bob);
        Assert.DoesNotContain(bob.Companies, c => c.Id == acme);

        // Carol is Acme's only super user without being its recorded owner.
        var carol = _app.SignUp("carol@example.com", null);
        // Database edits set up the case: the third user is a SuperUser and the recorded owner is
        // demoted to Admin.
        using (var db = _app.Get<IDbContextFactory<BrickDbContext>>().CreateDbContext())
        {
            db.CompanyMemberships.Add(new CompanyMembership { UserId = carol.UserId, CompanyId = acme, Role = UserRole.SuperUser });
            db.CompanyMemberships.Single(m => m.UserId == alice.UserId).Role = UserRole.Admin;
            db.SaveChanges();
        }

        var companies = _app.Get<CompanyWorkspaceAppService>();
        // The visibility check and the action agree: the last SuperUser cannot leave, even without
        // being the owner, whose id is the last argument.
        Assert.False(companies.CanShowLeaveCompany(carol.UserId, acme, UserRole.SuperUser, alice.UserId));
        Assert.False(companies.TryLeaveCompany(carol.UserId, acme, out var error));
        Assert.Equal("Assign another super user before leaving this company.", error);
    }

    [Fact]
    public void Owner_deletes_a_company_with_its_stock_and_members_and_the_session_moves_on()
    {
        var (alice, bob) = BobJoinsAcme(UserRole.Admin);
        var acme = alice.ActiveCompanyId!.Value;
        var auth = _app.Get<AuthAppService>();
        // A second company gives the session somewhere to go once the active one is deleted.
        var other = auth.CreateCompanyForUser(alice.UserId, "Zeta").NewCompanyId!.Value;
        // The first company is made active again, so deleting it must move the session on.
        auth.ReloadSessionCompanies(alice, acme);

        var factory = _app.Get<IDbContextFactory<BrickDbContext>>();
        var itemId = Guid.NewGuid();
        using (var db = factory.CreateDbContext())
        {
            // The item is written straight to the database under the company's category, so the
            // delete has stock to remove.
            db.Items.Add(new Item { Id = itemId, CompanyId = acme, CategoryId = db.Categories.Single(c => c.CompanyId == acme).Id, Code = "A1", Name = "Bolt" });
            db.SaveChanges();
        }
        var inventory = _app.Get<InventoryAppService>();
        // A quantity of 5 at the first site creates a site-quantity row that the delete must
        // clear.
        inventory.SetSiteQuantity(acme, alice.UserId, UserRole.SuperUser, itemId, inventory.GetSitesForCompany(acme)[0].Id, 5m);

        var companies = _app.Get<CompanyWorkspaceAppService>();
        // Membership is not enough: an Admin member is refused and only the owner may delete.
        Assert.False(companies.TryDeleteCompanyAsOwner(bob.UserId, acme, out var error));
        Assert.Equal("Only the company owner can delete this workspace.", error);

        // error is passed as the assertion message so that a failure shows the reason.
        Assert.True(companies.TryDeleteCompanyAsOwner(alice.UserId, acme, out error), error);
        using (var db = factory.CreateDbContext())
        {
            Assert.False(db.Companies.Any(c => c.Id == acme));
            Assert.False(db.Items.Any(i => i.CompanyId == acme));
            Assert.False(db.ItemSiteQuantities.Any(q => q.ItemId == itemId));
            Assert.False(db.CompanyMemberships.Any(m => m.CompanyId == acme));
            // The deletion itself stays on record, under no company.
            Assert.True(db.AuditEvents.Any(a => a.ActionType == "CompanyDeleted" && a.EntityId == acme && a.CompanyId == null));
            // The audit trigger lifted for the delete stands again.
            Assert.ThrowsAny<Microsoft.Data.Sqlite.SqliteException>(() => db.AuditEvents.ExecuteDelete());
        }

        // After syncing, the deleted company is dropped and the session falls back to the
        // remaining company.
        auth.SyncSessionCompaniesPreserveSelection(alice);
        Assert.Equal(other, alice.ActiveCompanyId);
    }
}
