/*
 * Sets the UI culture from a saved or chosen name, falling back to en, and looks up localized text
 * in the Strings resources.
 */
using System.Globalization;
using System.Resources;
using TorraNex.Resources;

namespace TorraNex.Desktop.Services;

public sealed class UiCultureService
{
    private static readonly ResourceManager Rm = new(typeof(Strings));
    private readonly PreferencesService _prefs;

    public UiCultureService(PreferencesService prefs) => _prefs = prefs;

    public void ApplySavedCulture()
    {
        var saved = _prefs.Get(PreferenceKeys.Culture);
        ApplyUiCulture(string.IsNullOrWhiteSpace(saved) ? "en" : saved);
    }

    public void ApplyUiCulture(string cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
            cultureName = "en";
        try
        {
            // An unknown name throws CultureNotFoundException. The fallback then sets only the
            // default for new threads and leaves the current thread's culture unchanged.
            var ci = CultureInfo.GetCultureInfo(cultureName.Trim());
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            CultureInfo.CurrentUICulture = ci;
        }
        catch (CultureNotFoundException)
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en");
        }
    }

    public void SetCulture(string cultureName)
    {
        // The name is saved before it is applied, so an unrecognized name is still stored and
        // falls back again on each ApplySavedCulture.
        _prefs.Set(PreferenceKeys.Culture, cultureName);
        ApplyUiCulture(cultureName);
    }

    /// <summary>
    /// Returns the key itself when no resource matches.
    /// </summary>
    public string T(string key) => Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;
}
