/*
 * Handles account sign-up, sign-in, recovery-key password reset, password change, first-company
 * setup, and keeping a SessionState's company list in step with the database. Each public method
 * creates its own short-lived context from the factory. Methods that write hand audit entries to
 * the writer along with that same context, then call SaveChanges once, so data changes and their
 * audit records are saved in one call. Session company lists always come from
 * MapMembershipsToChoices, which sorts them by name. TryLogin builds the SessionState that the
 * other session methods later read and update, and it also writes the remember-me preferences.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorraNex.Core.Audit;
using TorraNex.Core.Entities;
using TorraNex.Core.Legal;
using TorraNex.Core.Enums;
using TorraNex.Core.Session;
using TorraNex.Core.Validation;
using TorraNex.Data;
using TorraNex.Data.Security;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

/// <summary>Login, registration, password reset, and post-login company list refresh.</summary>
public sealed class AuthAppService
{
    /// <summary>
    /// Each method creates and disposes its own context through this factory, so no context or
    /// tracked entity is kept between calls.
    /// </summary>
    private readonly IDbContextFactory<BrickDbContext> _factory;
    private readonly IAuditWriter _audit;
    /// <summary>
    /// Only TryLogin uses this, to read and write the three remember-me keys.
    /// </summary>
    private readonly PreferencesService _prefs;

    public AuthAppService(
        IDbContextFactory<BrickDbContext> factory,
        IAuditWriter audit,
        PreferencesService prefs)
    {
        _factory = factory;
        _audit = audit;
        _prefs = prefs;
    }

    /// <summary>Creates an account row and returns a one-time recovery key. No company is created; the user creates one separately.</summary>
    public RegisterResult RegisterUser(string username, string password, string confirmPassword, bool acceptedTerms, bool acceptedPrivacy)
    {
        // Blank checks run before trimming. confirmPassword is compared exactly, so a trailing
        // space on one side counts as a mismatch.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return new RegisterResult(false, "Email and password are required.", null);

        if (password != confirmPassword)
            return new RegisterResult(false, "Passwords do not match.", null);

        if (!acceptedTerms || !acceptedPrivacy)
            return new RegisterResult(false, "Accept the Terms of Service and Privacy Policy to create an account.", null);

        // The trimmed name is what gets validated and stored, so the saved row has no surrounding
        // spaces.
        username = username.Trim();
        if (!EmailAddressValidator.IsValid(username))
            return new RegisterResult(false, "Enter a valid email address.", null);
        // The lowercased copy is used only for the duplicate check, while the row keeps the
        // trimmed name in its original case.
        var lower = username.ToLowerInvariant();

        using var db = _factory.CreateDbContext();
        if (db.Users.Any(u => u.EmailOrUsername.ToLower() == lower))
            return new RegisterResult(false, "That email is already registered.", null);

        var now = DateTimeOffset.UtcNow;
        var userId = Guid.NewGuid();
        // 32 random bytes encode to a 44-character Base64 string. Only its hash is stored, so this
        // plaintext exists only in the returned result.
        var recoveryPlain = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // The creation, update and legal acceptance times all share the same now value, and the
        // accepted versions are the bundled ones.
        db.Users.Add(new User
        {
            Id = userId,
            EmailOrUsername = username,
            PasswordHash = PasswordHasher.HashPassword(password),
            RecoveryKeyHash = PasswordHasher.HashPassword(recoveryPlain),
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            AcceptedTermsVersion = BundledLegalVersions.Terms,
            AcceptedPrivacyVersion = BundledLegalVersions.Privacy,
            LegalAcceptedAtUtc = now
        });
        // The company id is null because registration creates no company. The user, terms and
        // privacy entries are all keyed to the new user id.
        _audit.Append(db, null, userId, AuditActionTypes.UserRegistered, "User", userId, "User registered.");
        _audit.Append(db, null, userId, AuditActionTypes.TermsAccepted, "Legal", null, $"Terms accepted at registration ({BundledLegalVersions.Terms}).");
        _audit.Append(db, null, userId, AuditActionTypes.PrivacyAccepted, "Legal", null, $"Privacy accepted at registration ({BundledLegalVersions.Privacy}).");
        // One SaveChanges persists the user row together with the entries appended through this
        // context.
        db.SaveChanges();

        // The caller must show the recovery key to the user now, because nothing here can produce
        // it again.
        return new RegisterResult(true, null, recoveryPlain);
    }

    public CreateCompanyResult CreateCompanyForUser(Guid userId, string companyName)
    {
        companyName = companyName.Trim();
        // Whitespace-only names trim to an empty string and are rejected here.
        if (companyName.Length == 0)
            return new CreateCompanyResult(false, "Company name is required.", null);

        using var db = _factory.CreateDbContext();
        // Only the user's existence is checked, so each successful call creates another company
        // for that user.
        if (!db.Users.Any(u => u.Id == userId))
            return new CreateCompanyResult(false, "User not found.", null);

        var now = DateTimeOffset.UtcNow;
        var companyId = Guid.NewGuid();
        var generalCategoryId = Guid.NewGuid();
        var siteId = Guid.NewGuid();

        db.Companies.Add(new Company
        {
            Id = companyId,
            Name = companyName,
            OwnerUserId = userId,
            AllowNegativeStock = false,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
        // The creator gets a SuperUser membership. This row is what makes the company appear in
        // session lists, and what TryResetPassword searches for.
        db.CompanyMemberships.Add(new CompanyMembership
        {
            UserId = userId,
            CompanyId = companyId,
            Role = UserRole.SuperUser
        });
        // Every new company is seeded with a system "General" category and a "Main" site, all
        // stamped with the same now.
        db.Categories.Add(new Category
        {
            Id = generalCategoryId,
            CompanyId = companyId,
            Name = "General",
            IsSystem = true,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
        db.Sites.Add(new Site
        {
            Id = siteId,
            CompanyId = companyId,
            Name = "Main",
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
        _audit.Append(db, companyId, userId, AuditActionTypes.SuperUserBootstrap, "Company", companyId, "Company created for user.");
        // The company, membership, category, site and bootstrap audit entry are saved in one call.
        db.SaveChanges();

        return new CreateCompanyResult(true, null, companyId);
    }

    /// <summary>
    /// Replaces the session's list and picks the active company in this order: the preferred id if
    /// it is still a membership, else the first company by name, else null. For example, preferring
    /// a company the user has left selects the alphabetically first remaining one.
    /// </summary>
    public void ReloadSessionCompanies(SessionState state, Guid? preferActiveCompanyId = null)
    {
        using var db = _factory.CreateDbContext();
        // Include loads Company so that Name and OwnerUserId are available for mapping.
        // AsNoTracking is used because nothing is written back.
        var memberships = db.CompanyMemberships.AsNoTracking()
            .Include(m => m.Company)
            .Where(m => m.UserId == state.UserId)
            .ToList();
        state.Companies = MapMembershipsToChoices(memberships);
        if (preferActiveCompanyId is { } prefer && state.Companies.Any(c => c.Id == prefer))
            state.ActiveCompanyId = prefer;
        else
            state.ActiveCompanyId = state.Companies.Count > 0 ? state.Companies[0].Id : null;
    }

    /// <summary>Replaces <c>Companies</c> from the database but keeps <c>ActiveCompanyId</c> when that company still exists, so an already-open work area does not jump to another membership.</summary>
    public void SyncSessionCompaniesPreserveSelection(SessionState state)
    {
        using var db = _factory.CreateDbContext();
        var memberships = db.CompanyMemberships.AsNoTracking()
            .Include(m => m.Company)
            .Where(m => m.UserId == state.UserId)
            .ToList();
        state.Companies = MapMembershipsToChoices(memberships);
        var active = state.ActiveCompanyId;
        // Unlike ReloadSessionCompanies, the current selection wins whenever it still exists. Only
        // a vanished company causes a fallback to the first by name, or to null when the list is
        // empty.
        if (active is { } keep && state.Companies.Any(c => c.Id == keep))
            return;
        state.ActiveCompanyId = state.Companies.Count > 0 ? state.Companies[0].Id : null;
    }

    /// <summary>
    /// Sorting is ordinal and ignores case, so "acme" comes before "Beta", whereas a plain ordinal
    /// sort would put "Beta" first.
    /// </summary>
    private static List<CompanyChoice> MapMembershipsToChoices(List<CompanyMembership> memberships) =>
        memberships
            .Select(m => new CompanyChoice
            {
                Id = m.CompanyId,
                Name = m.Company.Name,
                Role = m.Role,
                OwnerUserId = m.Company.OwnerUserId
            })
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public bool TryLogin(
        string username,
        string password,
        bool rememberMe,
        out SessionState? session,
        out string? error)
    {
        session = null;
        error = null;
        username = username.Trim();
        if (username.Length == 0 || password.Length == 0)
        {
            error = "Enter your email and password.";
            return false;
        }

        if (!EmailAddressValidator.IsValid(username))
        {
            error = "Enter a valid email address.";
            return false;
        }

        using var db = _factory.CreateDbContext();
        var user = db.Users.AsNoTracking()
            .FirstOrDefault(u => u.EmailOrUsername.ToLower() == username.ToLower());
        // An unknown user and a wrong password take the same path and return the same message, so
        // the caller cannot tell which one failed.
        if (user == null || !PasswordHasher.Verify(password, user.PasswordHash))
        {
            // The failure entry has no user or company id. Its details hold only the SHA-256 hex
            // of the lowercased name.
            var hash = Sha256Hex(username);
            _audit.Append(
                db,
                null,
                null,
                AuditActionTypes.LoginFailed,
                "User",
                null,
                "Failed login attempt.",
                JsonSerializer.Serialize(new { usernameHash = hash }));
            // This save records the failed attempt even though the method returns false.
            db.SaveChanges();
            error = "Invalid credentials.";
            return false;
        }

        var memberships = db.CompanyMemberships.AsNoTracking()
            .Include(m => m.Company)
            .Where(m => m.UserId == user.Id)
            .ToList();

        var choices = MapMembershipsToChoices(memberships);

        Guid? activeCompanyId = null;
        // Three cases apply. With no memberships the value stays null. With remember-me and a
        // stored id that is still a membership, that id is used. In every other case the first
        // company by name is used.
        if (choices.Count > 0)
        {
            if (rememberMe)
            {
                var rememberCompanyRaw = _prefs.Get(PreferenceKeys.RememberCompanyId);
                if (Guid.TryParse(rememberCompanyRaw, out var remembered) &&
                    choices.Any(c => c.Id == remembered))
                {
                    activeCompanyId = remembered;
                }
                else
                {
                    activeCompanyId = choices[0].Id;
                }
            }
            else
            {
                activeCompanyId = choices[0].Id;
            }
        }

        var now = DateTimeOffset.UtcNow;
        session = new SessionState
        {
            UserId = user.Id,
            Username = user.EmailOrUsername,
            LoginAtUtc = now,
            ExpiresAtUtc = now + SessionPolicy.MaxSessionDuration,
            Companies = choices,
            ActiveCompanyId = activeCompanyId,
            LastActivityUtc = now
        };

        // The success entry is filed under the chosen company, which is null for a user without
        // memberships.
        _audit.Append(db, activeCompanyId, user.Id, AuditActionTypes.LoginSuccess, "User", user.Id, "User signed in.");
        db.SaveChanges();

        // Preferences are written only after the save succeeds. Signing in without remember-me
        // clears all three keys, so an earlier remembered user is forgotten.
        if (rememberMe)
        {
            _prefs.Set(PreferenceKeys.RememberMeEnabled, "1");
            _prefs.Set(PreferenceKeys.RememberUsername, user.EmailOrUsername);
            // An empty value when there is no company makes the next Guid.TryParse fail, which
            // triggers the fallback to the first company.
            _prefs.Set(PreferenceKeys.RememberCompanyId, activeCompanyId?.ToString() ?? string.Empty);
        }
        else
        {
            _prefs.Set(PreferenceKeys.RememberMeEnabled, "0");
            _prefs.Set(PreferenceKeys.RememberUsername, string.Empty);
            _prefs.Set(PreferenceKeys.RememberCompanyId, string.Empty);
        }

        return true;
    }

    public bool TryResetPassword(string username, string recoveryKey, string newPassword, out string? error)
    {
        error = null;
        username = username.Trim();
        if (username.Length == 0 || recoveryKey.Length == 0 || newPassword.Length == 0)
        {
            error = "All fields are required.";
            return false;
        }

        if (!EmailAddressValidator.IsValid(username))
        {
            error = "Enter a valid email address.";
            return false;
        }

        using var db = _factory.CreateDbContext();
        // This query is tracked, unlike the one in TryLogin, so the hash change below is saved by
        // SaveChanges.
        var user = db.Users.FirstOrDefault(u => u.EmailOrUsername.ToLower() == username.ToLower());
        // Unknown names, accounts without a recovery hash, and wrong keys all produce the same
        // error.
        if (user?.RecoveryKeyHash == null ||
            !PasswordHasher.Verify(recoveryKey, user.RecoveryKeyHash))
        {
            error = "Invalid recovery key or user.";
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        // RecoveryKeyHash is left unchanged, so the same recovery key stays valid for later
        // resets.
        user.PasswordHash = PasswordHasher.HashPassword(newPassword);
        user.UpdatedAtUtc = now;
        // The audit entry goes to a company where the user is SuperUser. The query has no
        // ordering, so with several such companies any one of them may be returned. When there is
        // none, the default Guid is turned into a null company id.
        var companyId = db.CompanyMemberships.AsNoTracking()
            .Where(m => m.UserId == user.Id && m.Role == UserRole.SuperUser)
            .Select(m => m.CompanyId)
            .FirstOrDefault();
        _audit.Append(
            db,
            companyId == default ? null : companyId,
            user.Id,
            AuditActionTypes.PasswordResetWithRecovery,
            "User",
            user.Id,
            "Password reset using recovery key.");
        db.SaveChanges();
        return true;
    }

    public bool TryChangePassword(
        Guid userId,
        string currentPassword,
        string newPassword,
        string confirmPassword,
        out string? error)
    {
        error = null;
        // Whitespace-only passwords are rejected. The confirmation is checked afterwards by exact
        // comparison.
        if (string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
        {
            error = "Fill in all password fields.";
            return false;
        }

        if (newPassword != confirmPassword)
        {
            error = "New passwords do not match.";
            return false;
        }

        using var db = _factory.CreateDbContext();
        // The user is loaded tracked so that the new hash is saved by the SaveChanges below.
        var user = db.Users.FirstOrDefault(u => u.Id == userId);
        if (user == null)
        {
            error = "User not found.";
            return false;
        }

        if (!PasswordHasher.Verify(currentPassword, user.PasswordHash))
        {
            error = "Current password is incorrect.";
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        user.PasswordHash = PasswordHasher.HashPassword(newPassword);
        user.UpdatedAtUtc = now;
        // Unlike the reset path, any membership role qualifies here, and the first unordered row
        // is used.
        var companyId = db.CompanyMemberships.AsNoTracking()
            .Where(m => m.UserId == user.Id)
            .Select(m => m.CompanyId)
            .FirstOrDefault();
        _audit.Append(
            db,
            companyId == default ? null : companyId,
            user.Id,
            AuditActionTypes.PasswordChanged,
            "User",
            user.Id,
            "Password changed while signed in.");
        db.SaveChanges();
        return true;
    }

    /// <summary>
    /// The free-text reason becomes the entry's description. It is filed under whichever company is
    /// active at that moment, which may be null.
    /// </summary>
    public void RecordSessionEnded(SessionState state, string reason)
    {
        using var db = _factory.CreateDbContext();
        _audit.Append(
            db,
            state.ActiveCompanyId,
            state.UserId,
            AuditActionTypes.SessionEnded,
            "Session",
            null,
            reason);
        db.SaveChanges();
    }

    /// <summary>
    /// Only writes the audit entry and leaves state unchanged. The entry is filed under the new
    /// company, and its details keep both ids as JSON.
    /// </summary>
    public void RecordActiveCompanyChanged(SessionState state, Guid fromCompanyId, Guid toCompanyId)
    {
        using var db = _factory.CreateDbContext();
        _audit.Append(
            db,
            toCompanyId,
            state.UserId,
            AuditActionTypes.ActiveCompanyChanged,
            "Session",
            toCompanyId,
            "Active company changed.",
            JsonSerializer.Serialize(new { from = fromCompanyId, to = toCompanyId }));
        db.SaveChanges();
    }

    private static string Sha256Hex(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value.ToLowerInvariant()));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// RecoveryKeyPlaintext is non-null only when Ok is true.
    /// </summary>
    public sealed record RegisterResult(bool Ok, string? Error, string? RecoveryKeyPlaintext);

    /// <summary>
    /// NewCompanyId is set only on success and defaults to null on every error path.
    /// </summary>
    public sealed record CreateCompanyResult(bool Ok, string? Error, Guid? NewCompanyId = null);
}
