using Avalonia;
using Avalonia.Styling;

namespace TorraNex.Desktop.Infrastructure;

/// <summary>Switches the application between its Light and Dark theme dictionaries.</summary>
public static class ThemeApplier
{
    /// <summary>Does nothing when no Application runs (the tests build view-models without one).</summary>
    public static void Apply(string theme) =>
        Application.Current?.RequestedThemeVariant = theme == "Dark" ? ThemeVariant.Dark : ThemeVariant.Light;
}
