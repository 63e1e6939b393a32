namespace TorraNex.Desktop.Services;

/// <summary>Copy for the legal re-acceptance modal (policy-update banner above terms/privacy).</summary>
public readonly record struct LegalAcceptanceUiContext(
    bool IsPolicyUpdateReConsent,
    bool TermsVersionWasBumped,
    bool PrivacyVersionWasBumped);
