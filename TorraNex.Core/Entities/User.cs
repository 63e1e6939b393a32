namespace TorraNex.Core.Entities;

public class User
{
    public Guid Id { get; set; }

    public string EmailOrUsername { get; set; } = string.Empty;

    /// <summary>
    /// Holds a hash, never the password itself.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>
    /// Hash of the recovery key; null when no recovery key is on file.
    /// </summary>
    public string? RecoveryKeyHash { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    /// <summary>Most recently accepted terms document version for this account.</summary>
    public string? AcceptedTermsVersion { get; set; }

    /// <summary>Most recently accepted privacy document version for this account.</summary>
    public string? AcceptedPrivacyVersion { get; set; }

    /// <summary>UTC timestamp of the last legal acceptance write on this account.</summary>
    public DateTimeOffset? LegalAcceptedAtUtc { get; set; }

    public ICollection<CompanyMembership> Memberships { get; set; } = new List<CompanyMembership>();

    public ICollection<AuditEvent> AuditEvents { get; set; } = new List<AuditEvent>();
}
