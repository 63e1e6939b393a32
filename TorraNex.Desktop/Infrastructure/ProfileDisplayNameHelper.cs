namespace TorraNex.Desktop.Infrastructure;

/// <summary>Name shown for the signed-in user: the stored first and last names, or the username when both are blank.</summary>
public static class ProfileDisplayNameHelper
{
    public static string GetDisplayName(string username, string? firstName, string? lastName)
    {
        var full = $"{firstName?.Trim()} {lastName?.Trim()}".Trim();
        return full.Length > 0 ? full : username;
    }

    /// <summary>First letter of the first and last words, upper case; one word gives one letter.</summary>
    public static string FormatInitials(string displayName)
    {
        var words = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return "";
        var initials = words.Length == 1 ? words[0][..1] : $"{words[0][0]}{words[^1][0]}";
        return initials.ToUpperInvariant();
    }
}
