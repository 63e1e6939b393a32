/*
 * Drives the sign-in page and the pages that follow it, each test on its own app and database. A
 * test registers a user, either through the page or through the services. It then signs in through
 * the page's asynchronous command and checks where RootViewModel lands next: the create-company
 * page, the legal acceptance page or the main shell. Mismatched passwords, wrong passwords,
 * recovery-key resets and the remembered e-mail are covered too.
 */
using Microsoft.EntityFrameworkCore;
using TorraNex.Data;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Tests;

/// <summary>Sign-in page jobs through LoginViewModel, CreateCompanyViewModel and LegalAcceptanceViewModel as composed.</summary>
public sealed class LoginTests
{
    /// <summary>
    /// Fills in the sign-in form, awaits the command, and returns the page so callers can read its
    /// error state.
    /// </summary>
    private static async Task<LoginViewModel> SignInAsync(TestApp app, string email, string password, bool rememberMe = false)
    {
        var login = app.Get<LoginViewModel>();
        login.Email = email;
        login.Password = password;
        login.RememberMe = rememberMe;
        await login.SignInCommand.ExecuteAsync(null);
        return login;
    }

    [Fact]
    public async Task Register_ShowsRecoveryKey_ThenSignInRemembersEmail()
    {
        using var app = new TestApp();
        var login = app.Get<LoginViewModel>();
        login.ToggleRegisterModeCommand.Execute(null);
        login.RegisterEmail = "a@example.com";
        login.RegisterPassword = TestApp.Password;
        // Every other field is valid, so the mismatched confirmation alone causes the refusal.
        login.RegisterConfirmPassword = "other";
        login.AcceptTerms = true;
        login.AcceptPrivacy = true;
        login.RegisterCommand.Execute(null);
        Assert.Equal("Passwords do not match.", login.RegisterErrorMessage);

        login.RegisterConfirmPassword = TestApp.Password;
        login.RegisterCommand.Execute(null);
        // Registering does not sign in; the page first switches to showing the recovery key.
        Assert.True(login.IsRecoveryKeyMode);
        Assert.False(string.IsNullOrEmpty(login.RecoveryKey));

        // The e-mail is not typed again: the sign-in form is expected to keep the address just
        // registered.
        login.ContinueToSignInCommand.Execute(null);
        Assert.True(login.IsSignInMode);
        login.Password = TestApp.Password;
        login.RememberMe = true;
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal("a@example.com", app.Get<ISessionManager>().Current!.Username);

        var root = app.Get<RootViewModel>();
        // With RememberMe set at sign-in, a later sign-in page shown by the root comes prefilled
        // with the address and the box ticked.
        root.ShowLoginPrefilled();
        var next = Assert.IsType<LoginViewModel>(root.CurrentPage);
        Assert.Equal("a@example.com", next.Email);
        Assert.True(next.RememberMe);
    }

    [Fact]
    public async Task WrongPassword_IsRefusedAndAudited()
    {
        using var app = new TestApp();
        app.SignUp("a@example.com");
        // The session SignUp made is cleared so the attempt below starts signed out.
        app.Get<ISessionManager>().Clear();

        var login = await SignInAsync(app, "a@example.com", "wrong-password");

        Assert.Equal("Invalid credentials.", login.ErrorMessage);
        Assert.True(login.HasError);
        Assert.Null(app.Get<ISessionManager>().Current);
        using var db = app.Get<IDbContextFactory<BrickDbContext>>().CreateDbContext();
        // Exactly one failed-login event is written for the one wrong attempt.
        Assert.Single(db.AuditEvents.Where(e => e.ActionType == "LoginFailed"));
    }

    [Fact]
    public async Task ResetWithRecoveryKey_NewPasswordSignsIn()
    {
        using var app = new TestApp();
        // Registering through the service hands back the plaintext recovery key that the reset
        // form needs.
        var key = app.Get<AuthAppService>().RegisterUser("a@example.com", TestApp.Password, TestApp.Password, true, true).RecoveryKeyPlaintext!;
        var login = app.Get<LoginViewModel>();
        login.Email = "a@example.com";
        // Email is set before switching to reset mode, and the reset applies to that address.
        login.ToggleResetModeCommand.Execute(null);
        login.ResetRecoveryKey = "not-the-key";
        login.ResetNewPassword = "New-pass-456";
        login.ResetPasswordCommand.Execute(null);
        Assert.Equal("Invalid recovery key or user.", login.ErrorMessage);

        login.ResetRecoveryKey = key;
        login.ResetPasswordCommand.Execute(null);
        // A successful reset returns the page to sign-in mode.
        Assert.True(login.IsSignInMode);

        // After the reset the old password is refused and the new one signs in with no error.
        Assert.Equal("Invalid credentials.", (await SignInAsync(app, "a@example.com", TestApp.Password)).ErrorMessage);
        Assert.Null((await SignInAsync(app, "a@example.com", "New-pass-456")).ErrorMessage);
    }

    [Fact]
    public async Task UserWithoutCompany_CreatesOne_AndReachesShell()
    {
        using var app = new TestApp();
        app.Get<AuthAppService>().RegisterUser("a@example.com", TestApp.Password, TestApp.Password, true, true);
        // The user has no company yet, so after sign-in the root shows the create-company page.
        await SignInAsync(app, "a@example.com", TestApp.Password);

        var root = app.Get<RootViewModel>();
        var create = Assert.IsType<CreateCompanyViewModel>(root.CurrentPage);
        // A name made only of spaces is refused as missing.
        create.CompanyName = "  ";
        create.CreateCommand.Execute(null);
        Assert.Equal("Company name is required.", create.ErrorMessage);

        create.CompanyName = "Acme";
        create.CreateCommand.Execute(null);
        Assert.IsType<MainShellViewModel>(root.CurrentPage);
        Assert.Equal("Acme", app.Get<ISessionManager>().Current!.ActiveCompany.Name);
    }

    [Fact]
    public async Task OutdatedTerms_LegalPageUntilBothAccepted()
    {
        using var app = new TestApp();
        var userId = app.SignUp("a@example.com").UserId;
        // The stored accepted terms version is overwritten with one that is not current, so the
        // next sign-in must stop at the legal page.
        using (var db = app.Get<IDbContextFactory<BrickDbContext>>().CreateDbContext())
            db.Users.Where(u => u.Id == userId).ExecuteUpdate(s => s.SetProperty(u => u.AcceptedTermsVersion, "terms-2025-01-01"));
        await SignInAsync(app, "a@example.com", TestApp.Password);

        var root = app.Get<RootViewModel>();
        var legal = Assert.IsType<LegalAcceptanceViewModel>(root.CurrentPage);
        // Ticking only the terms is not enough: an error shows and the root stays on the same
        // page.
        legal.TermsChecked = true;
        legal.ContinueCommand.Execute(null);
        Assert.True(legal.HasErrorMessage);
        Assert.Same(legal, root.CurrentPage);

        legal.PrivacyChecked = true;
        legal.ContinueCommand.Execute(null);
        Assert.IsType<MainShellViewModel>(root.CurrentPage);
        // Once both are accepted, the service reports nothing left to accept for this user and
        // company.
        Assert.False(app.Get<LegalAppService>().NeedsAcceptance(userId, app.Get<ISessionManager>().Current!.GetRequiredCompanyId()));
    }
}
