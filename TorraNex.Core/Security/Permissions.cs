using TorraNex.Core.Enums;

namespace TorraNex.Core.Security;

/// <summary>
/// Central policy for role-based actions. Change rules here instead of scattering checks across the UI and services.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// Operators are excluded from user management, the audit trail, the negative-stock toggle and
    /// company settings.
    /// </summary>
    public static bool CanManageUsers(UserRole role) => role is UserRole.SuperUser or UserRole.Admin;

    public static bool CanViewAuditTrail(UserRole role) => role is UserRole.SuperUser or UserRole.Admin;

    /// <summary>Operators may edit inventory as well.</summary>
    public static bool CanEditInventory(UserRole role) => role is UserRole.SuperUser or UserRole.Admin or UserRole.Operator;

    /// <summary>
    /// Export and catalog browsing follow CanEditInventory, so changing that rule changes these
    /// too.
    /// </summary>
    public static bool CanExportInventory(UserRole role) => CanEditInventory(role);

    public static bool CanToggleNegativeStock(UserRole role) => role is UserRole.SuperUser or UserRole.Admin;

    /// <summary>Company name and similar shared settings.</summary>
    public static bool CanManageCompanySettings(UserRole role) => role is UserRole.SuperUser or UserRole.Admin;

    public static bool CanBrowseWorkspaceCatalog(UserRole role) => CanEditInventory(role);
}
