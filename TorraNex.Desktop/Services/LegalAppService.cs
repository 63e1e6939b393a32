using TorraNex.Core.Entities;
using TorraNex.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

/// <summary>
/// Tracks which terms and privacy versions a user accepted; the current versions are the string
/// literals compared and written below.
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

    public bool NeedsAcceptance(Guid userId, Guid companyId)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId);
        if (user is null)
            return true;
        // A missing user, an empty stored version or any version other than the current one all
        // require acceptance; companyId is not consulted here.
        return string.IsNullOrEmpty(user.AcceptedTermsVersion)
            || string.IsNullOrEmpty(user.AcceptedPrivacyVersion)
            || user.AcceptedTermsVersion != "terms-2026-04-09"
            || user.AcceptedPrivacyVersion != "privacy-2026-04-09";
    }

    public LegalAcceptanceUiContext GetAcceptanceUiContext(Guid userId, Guid companyId)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId);
        if (user is null)
            return new LegalAcceptanceUiContext(false, false, false);

        // Empty or null stored versions count as never accepted, so a first-time user gets all
        // three flags false rather than an "updated" notice.
        var termsStored = !string.IsNullOrEmpty(user.AcceptedTermsVersion);
        var privacyStored = !string.IsNullOrEmpty(user.AcceptedPrivacyVersion);
        var fullyAccepted = termsStored && privacyStored
            && user.AcceptedTermsVersion == "terms-2026-04-09"
            && user.AcceptedPrivacyVersion == "privacy-2026-04-09";
        if (fullyAccepted)
            return new LegalAcceptanceUiContext(false, false, false);

        // True only when both versions were stored earlier and at least one differs from the
        // current one.
        var fullyOutdated = termsStored
            && privacyStored
            && (user.AcceptedTermsVersion != "terms-2026-04-09"
                || user.AcceptedPrivacyVersion != "privacy-2026-04-09");
        // Each flag marks a document that was accepted before but in another version; a
        // never-accepted document stays false.
        var termsUpdated = termsStored && user.AcceptedTermsVersion != "terms-2026-04-09";
        var privacyUpdated = privacyStored && user.AcceptedPrivacyVersion != "privacy-2026-04-09";
        return new LegalAcceptanceUiContext(fullyOutdated, termsUpdated, privacyUpdated);
    }

    public void RecordAcceptance(Guid userId, Guid companyId)
    {
        using var db = _factory.CreateDbContext();
        // Throws if the user row does not exist, unlike the read methods, which treat a missing
        // user as not accepted.
        var user = db.Users.First(u => u.Id == userId);
        var now = DateTimeOffset.UtcNow;

        user.AcceptedTermsVersion = "terms-2026-04-09";
        user.AcceptedPrivacyVersion = "privacy-2026-04-09";
        user.LegalAcceptedAtUtc = now;
        user.UpdatedAtUtc = now;

        // One acceptance row per user and company: updated in place when present, otherwise
        // inserted.
        var acceptance = db.UserLegalAcceptances.FirstOrDefault(x =>
            x.UserId == userId && x.CompanyId == companyId);
        if (acceptance is null)
        {
            db.UserLegalAcceptances.Add(new UserLegalAcceptance
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CompanyId = companyId,
                AcceptedTermsVersion = "terms-2026-04-09",
                AcceptedPrivacyVersion = "privacy-2026-04-09",
                AcceptedAtUtc = now
            });
        }
        else
        {
            acceptance.AcceptedTermsVersion = "terms-2026-04-09";
            acceptance.AcceptedPrivacyVersion = "privacy-2026-04-09";
            acceptance.AcceptedAtUtc = now;
        }

        // Audit entries go into the same context, so they are saved together with the acceptance
        // by the single SaveChanges below.
        _audit.Append(db, companyId, userId, "TermsAccepted", "Legal", null, "Terms accepted (terms-2026-04-09).");
        _audit.Append(db, companyId, userId, "PrivacyAccepted", "Legal", null, "Privacy accepted (privacy-2026-04-09).");
        db.SaveChanges();
    }
}
