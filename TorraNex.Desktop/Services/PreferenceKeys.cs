/*
 * Dotted string keys for the preferences table. The profile and grid-layout helpers build one key
 * per user or per layout.
 */
namespace TorraNex.Desktop.Services;

public static class PreferenceKeys
{
    public const string Theme = "ui.theme";
    public const string Culture = "ui.culture";
    public const string InventoryHideZeroQuantities = "ui.inventory.hide_zero_quantities";
    public const string RememberUsername = "auth.remember_username";
    public const string RememberCompanyId = "auth.remember_company_id";
    public const string RememberMeEnabled = "auth.remember_me";

    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens, so each user gets distinct
    /// profile keys.
    /// </summary>
    public static string ProfileFirstName(Guid userId) => $"profile.{userId:N}.first_name";
    public static string ProfileLastName(Guid userId) => $"profile.{userId:N}.last_name";

    public static string DataGridLayout(string layoutId) => "ui.datagrid.layout." + layoutId;
}
