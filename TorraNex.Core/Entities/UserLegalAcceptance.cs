namespace TorraNex.Core.Entities;

/// <summary>
/// One acceptance of the legal documents by a user under a given company.
/// </summary>
public class UserLegalAcceptance
{
    /// <summary>
    /// A new row per acceptance keeps earlier versions available for history.
    /// </summary>
    public Guid Id { get; set; }

    public Guid UserId { get; set; }

    public Guid CompanyId { get; set; }

    /// <summary>
    /// Compared against BundledLegalVersions to decide whether re-acceptance is needed.
    /// </summary>
    public string AcceptedTermsVersion { get; set; } = string.Empty;

    public string AcceptedPrivacyVersion { get; set; } = string.Empty;

    public DateTimeOffset AcceptedAtUtc { get; set; }

    public User? User { get; set; }

    public Company? Company { get; set; }
}
