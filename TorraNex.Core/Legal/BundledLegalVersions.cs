/*
 * Holds the constant version labels for the terms and privacy documents.
 */
namespace TorraNex.Core.Legal;

public static class BundledLegalVersions
{
    public const string Terms = "terms-2026-04-09";

    public const string Privacy = "privacy-2026-04-09";
}
