/*
 * Tests the main shell after sign-in: switching the active company, which sections the rail shows
 * for a role, keeping the theme choice, signing out, and the session time limits. Each test gets
 * its own app and checks results through the session manager, stored preferences and audit events.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorraNex.Core.Audit;
using TorraNex.Core.Enums;
using TorraNex.Core.Session;
using TorraNex.Data;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Tests;

/// <summary>Main shell (issue 4): company picker, rail by role, theme kept, sign out.</summary>
public sealed class ShellTests : IDisposable
{
    private readonly TestApp _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Opens a new context per call so it sees events the services have already saved.
    /// </summary>
    private bool AuditHas(string actionType)
    {
        using var db = _app.Get<IDbContextFactory<BrickDbContext>>().CreateDbContext();
        return db.AuditEvents.Any(e => e.ActionType == actionType);
    }

    [Fact]
    public void Picking_another_company_makes_it_active_and_audits_the_switch()
    {
        var state = _app.SignUp("switch@example.com", "Acme");
        var auth = _app.Get<AuthAppService>();
        var beta = auth.CreateCompanyForUser(state.UserId, "Beta").NewCompanyId!.Value;
        // The second company is created after the session was built, so the session's company list
        // is synced before the shell reads it.
        auth.SyncSessionCompaniesPreserveSelection(state);
        var shell = _app.Get<MainShellViewModel>();

        // Setting the picker selection alone switches the session's active company; no command is
        // run.
        shell.SelectedCompany = shell.Companies.Single(c => c.Id == beta);

        Assert.Equal(beta, _app.Get<ISessionManager>().Current!.ActiveCompanyId);
        Assert.True(AuditHas(AuditActionTypes.ActiveCompanyChanged));
    }

    [Fact]
    public void Rail_hides_audit_and_people_from_an_operator()
    {
        var owner = _app.SignUp("owner@example.com", "Acme");
        // The operator signs up without a company and is then added to the owner's company. Its
        // session's companies are reloaded so the session carries the operator role. This sign-up
        // runs last, so the shell is built for the operator's session.
        var op = _app.SignUp("operator@example.com", company: null);
        _app.Get<UserAdminAppService>().AddRegisteredMember(
            owner.ActiveCompanyId!.Value, owner.UserId, owner.ActiveRole, op.UserId, UserRole.Operator);
        _app.Get<AuthAppService>().ReloadSessionCompanies(op);

        var shell = _app.Get<MainShellViewModel>();

        Assert.False(shell.ShowAudit);
        Assert.False(shell.ShowUsers);
        // Operators may export inventory (Permissions.CanExportInventory), so Import/Export stays.
        Assert.True(shell.ShowImportExport);
        Assert.True(shell.ShowCatalog);
    }

    [Fact]
    public void Theme_choice_is_stored_and_read_back_by_the_next_root()
    {
        _app.SignUp("theme@example.com");
        var shell = _app.Get<MainShellViewModel>();

        // Turning on dark mode stores the Dark preference, and a root view model built afresh
        // outside the container reads it back.
        shell.IsDarkMode = true;

        Assert.Equal("Dark", _app.Get<PreferencesService>().Get(PreferenceKeys.Theme));
        Assert.True(ActivatorUtilities.CreateInstance<RootViewModel>(_app.Services).IsDarkMode);
    }

    [Fact]
    public void Sign_out_audits_the_end_and_returns_to_sign_in()
    {
        _app.SignUp("signout@example.com");
        var root = _app.Get<RootViewModel>();
        // Moves the root from sign-in to the shell for the session SignUp set.
        root.HandleLoginSuccess();
        var shell = Assert.IsType<MainShellViewModel>(root.CurrentPage);

        shell.SignOutCommand.Execute(null);

        Assert.Null(_app.Get<ISessionManager>().Current);
        Assert.IsType<LoginViewModel>(root.CurrentPage);
        Assert.True(AuditHas(AuditActionTypes.SessionEnded));
    }

    [Fact]
    public void Session_ends_after_an_idle_hour_or_a_day_in_all()
    {
        var state = _app.SignUp("idle@example.com");
        var sessions = _app.Get<ISessionManager>();
        // A new session ends exactly the maximum session length after sign-in.
        Assert.Equal(SessionPolicy.MaxSessionDuration, state.ExpiresAtUtc - state.LoginAtUtc);

        // One minute past the idle limit the session is invalid; touching activity makes it valid
        // again because the maximum length has not passed.
        state.LastActivityUtc -= SessionPolicy.IdleLogout + TimeSpan.FromMinutes(1);
        Assert.False(sessions.IsSessionValid());
        sessions.TouchActivity();
        Assert.True(sessions.IsSessionValid());

        var now = DateTimeOffset.UtcNow;
        // A session that began 25 hours ago and expired an hour ago is invalid even though it was
        // only just set.
        sessions.SetSession(new SessionState
        {
            UserId = state.UserId, Username = state.Username,
            LoginAtUtc = now - TimeSpan.FromHours(25), ExpiresAtUtc = now - TimeSpan.FromHours(1),
        });
        Assert.False(sessions.IsSessionValid());
    }
}
