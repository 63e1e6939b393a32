namespace TorraNex.Desktop.Legal;

/// <summary>What is new in each accepted text version.</summary>
public static class LegalChangeNotes
{
    /// <summary>Highlights for Terms <c>terms-2026-04-09</c> vs prior terms version.</summary>
    public static string TermsBullets =>
"""
• Section 8 (Changes): clarified how version identifiers apply and continued use after updates.
• Section 9 (Governing law): clarified dispute resolution wording.
""";

    /// <summary>Highlights for policy version <c>privacy-2026-04-09</c> vs prior privacy version.</summary>
    public static string PrivacyBullets =>
"""
• Section 3 (Local storage): clarified when data may leave the device (export, sync, backups).
""";
}
