namespace TorraNex.Desktop.Infrastructure;

/// <summary>The stored theme value ("ui.theme") is one of two names; anything else reads as Light.</summary>
public static class ThemePreference
{
    public static string Normalize(string? stored) =>
        string.Equals(stored?.Trim(), "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
}
