/*
 * Checks whether a user must accept the bundled terms and privacy versions, tells the acceptance
 * screen what changed, and records an acceptance. Each method opens its own short-lived context
 * from the factory, so calls share no state. The versions stored on the user row are compared with
 * BundledLegalVersions, and RecordAcceptance writes them together with a per-company acceptance
 * row and two audit entries.
 */
using TorraNex.Core.Audit;
using TorraNex.Core.Entities;
using TorraNex.Core.Legal;
using TorraNex.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

/// <summary>
/// Tracks which terms and privacy versions a user accepted; the current versions are
/// <see cref="BundledLegalVersions"/>.
/// </summary>
public sealed class LegalAppService
{
    private readonly IDbContextFactory<BrickDbContext> _factory;
    private readonly IAuditWriter _audit;

    public LegalAppService(IDbContextFactory<BrickDbContext> factory, IAuditWriter audit)
    {
        _factory = factory;
        _audit = audit;
    }

    /// <summary>
    /// Returns true for an unknown user, when either stored version is empty, or when either
    /// differs from the bundled value. It returns false only when both match exactly.
    /// </summary>
    public bool NeedsAcceptance(Guid userId, Guid companyId)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId);
        if (user is null)
            return true;
        return string.IsNullOrEmpty(user.AcceptedTermsVersion)
            || string.IsNullOrEmpty(user.AcceptedPrivacyVersion)
            || user.AcceptedTermsVersion != BundledLegalVersions.Terms
            || user.AcceptedPrivacyVersion != BundledLegalVersions.Privacy;
    }

    public LegalAcceptanceUiContext GetAcceptanceUiContext(Guid userId, Guid companyId)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId);
        // An unknown user gets all-false flags, the same result as a user who has never accepted
        // anything.
        if (user is null)
            return new LegalAcceptanceUiContext(false, false, false);

        var termsStored = !string.IsNullOrEmpty(user.AcceptedTermsVersion);
        var privacyStored = !string.IsNullOrEmpty(user.AcceptedPrivacyVersion);
        var fullyAccepted = termsStored && privacyStored
            && user.AcceptedTermsVersion == BundledLegalVersions.Terms
            && user.AcceptedPrivacyVersion == BundledLegalVersions.Privacy;
        if (fullyAccepted)
            return new LegalAcceptanceUiContext(false, false, false);

        // Outdated only when both versions were stored and at least one no longer matches. For
        // example, stored terms equal to the bundled value with stale privacy give (true, false,
        // true). A user with nothing stored reaches this point and gets all three flags false.
        var fullyOutdated = termsStored
            && privacyStored
            && (user.AcceptedTermsVersion != BundledLegalVersions.Terms
                || user.AcceptedPrivacyVersion != BundledLegalVersions.Privacy);
        var termsUpdated = termsStored && user.AcceptedTermsVersion != BundledLegalVersions.Terms;
        var privacyUpdated = privacyStored && user.AcceptedPrivacyVersion != BundledLegalVersions.Privacy;
        return new LegalAcceptanceUiContext(fullyOutdated, termsUpdated, privacyUpdated);
    }

    public void RecordAcceptance(Guid userId, Guid companyId)
    {
        using var db = _factory.CreateDbContext();
        // First throws when no user row matches, so the user must already exist.
        var user = db.Users.First(u => u.Id == userId);
        var now = DateTimeOffset.UtcNow;

        user.AcceptedTermsVersion = BundledLegalVersions.Terms;
        user.AcceptedPrivacyVersion = BundledLegalVersions.Privacy;
        user.LegalAcceptedAtUtc = now;
        user.UpdatedAtUtc = now;

        // There is one acceptance row per user and company pair: it is updated in place if present
        // and created otherwise. Every field uses the same now timestamp as the user row.
        var acceptance = db.UserLegalAcceptances.FirstOrDefault(x =>
            x.UserId == userId && x.CompanyId == companyId);
        if (acceptance is null)
        {
            db.UserLegalAcceptances.Add(new UserLegalAcceptance
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CompanyId = companyId,
                AcceptedTermsVersion = BundledLegalVersions.Terms,
                AcceptedPrivacyVersion = BundledLegalVersions.Privacy,
                AcceptedAtUtc = now
            });
        }
        else
        {
            acceptance.AcceptedTermsVersion = BundledLegalVersions.Terms;
            acceptance.AcceptedPrivacyVersion = BundledLegalVersions.Privacy;
            acceptance.AcceptedAtUtc = now;
        }

        // The audit entries go to the same context before the single SaveChanges, so the user
        // update, the acceptance row and the entries are written in one call.
        _audit.Append(db, companyId, userId, AuditActionTypes.TermsAccepted, "Legal", null, $"Terms accepted ({BundledLegalVersions.Terms}).");
        _audit.Append(db, companyId, userId, AuditActionTypes.PrivacyAccepted, "Legal", null, $"Privacy accepted ({BundledLegalVersions.Privacy}).");
        db.SaveChanges();
    }
}
