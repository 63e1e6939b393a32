/*
 * Checks an address in stages. Input that is blank, or longer than 254 characters after trimming,
 * is rejected. The last @ must be neither the first nor the final character. The domain after it
 * needs a dot, and must not start or end with a dot or contain two dots in a row. Only then does
 * MailAddress parse the text.
 */
using System.Net.Mail;

namespace TorraNex.Core.Validation;

/// <summary>
/// Validates e-mail addresses without restricting TLDs (See <see href="https://en.wikipedia.org/wiki/List_of_Internet_top-level_domains"/>)
/// </summary>
public static class EmailAddressValidator
{
    public static bool IsValid(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        email = email.Trim();
        if (email.Length > 254)
        {
            return false;
        }

        var at = email.LastIndexOf('@');
        if (at <= 0 || at == email.Length - 1)
        {
            return false;
        }

        var domain = email[(at + 1)..];
        if (domain.Length == 0 ||
            !domain.Contains('.', StringComparison.Ordinal) ||
            domain.StartsWith('.') ||
            domain.EndsWith('.') ||
            domain.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var parsed = new MailAddress(email);
            return string.Equals(parsed.Address, email, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
