/*
 * Defines the text keys written to an audit event's action type. Each constant gets its value from
 * nameof, so the stored key is exactly the constant's own name. Renaming a constant therefore
 * changes the key and stops it from matching rows already saved under the old name. The keys cover
 * sign-in, legal acceptance, inventory, catalog, site, import/export, membership and workspace
 * actions. StockLevelActionTypes puts the stock-change keys into one list that callers can filter
 * by.
 */
namespace TorraNex.Core.Audit;

public static class AuditActionTypes
{
    /// <summary>
    /// nameof gives a compile-time constant string, so this constant holds the text
    /// "UserRegistered" and can be used in switch cases and attributes.
    /// </summary>
    public const string UserRegistered = nameof(UserRegistered);
    public const string LoginSuccess = nameof(LoginSuccess);
    public const string LoginFailed = nameof(LoginFailed);
    public const string SessionEnded = nameof(SessionEnded);
    public const string ActiveCompanyChanged = nameof(ActiveCompanyChanged);
    public const string TermsAccepted = nameof(TermsAccepted);
    public const string PrivacyAccepted = nameof(PrivacyAccepted);

    /// <summary>Absolute stock level changed without a source/destination move.</summary>
    public const string InventoryQuantityChanged = nameof(InventoryQuantityChanged);

    public const string InventoryTransferred = nameof(InventoryTransferred);
    public const string InventoryDiscarded = nameof(InventoryDiscarded);
    public const string ItemCreated = nameof(ItemCreated);
    public const string ItemUpdated = nameof(ItemUpdated);
    public const string ItemDeleted = nameof(ItemDeleted);
    public const string CategoryCreated = nameof(CategoryCreated);
    public const string CategoryUpdated = nameof(CategoryUpdated);
    public const string CategoryDeleted = nameof(CategoryDeleted);
    public const string SiteCreated = nameof(SiteCreated);
    public const string SiteUpdated = nameof(SiteUpdated);
    public const string SiteDeleted = nameof(SiteDeleted);
    /// <summary>
    /// Pairs with the Company.AllowNegativeStock flag that this action switches.
    /// </summary>
    public const string AllowNegativeStockToggled = nameof(AllowNegativeStockToggled);
    public const string InventoryExportedExcel = nameof(InventoryExportedExcel);
    public const string AuditTrailExportedExcel = nameof(AuditTrailExportedExcel);
    public const string CategoriesImportedFromFile = nameof(CategoriesImportedFromFile);
    public const string SitesImportedFromFile = nameof(SitesImportedFromFile);
    public const string ItemsImportedFromFile = nameof(ItemsImportedFromFile);
    public const string InventoryImportedFromFile = nameof(InventoryImportedFromFile);
    public const string MembershipAdded = nameof(MembershipAdded);
    public const string MembershipRoleChanged = nameof(MembershipRoleChanged);
    public const string MembershipRemoved = nameof(MembershipRemoved);
    public const string SuperUserBootstrap = nameof(SuperUserBootstrap);
    public const string PasswordResetWithRecovery = nameof(PasswordResetWithRecovery);
    public const string PasswordChanged = nameof(PasswordChanged);
    public const string CompanyDeleted = nameof(CompanyDeleted);
    /// <summary>User voluntarily removed their own membership from a workspace.</summary>
    public const string UserLeftCompany = nameof(UserLeftCompany);

    /// <summary>
    /// Holds exactly three keys: quantity changed, transferred and discarded. Import keys such as
    /// InventoryImportedFromFile are not in it, so a filter built from this list leaves imported
    /// stock out.
    /// </summary>
    public static readonly string[] StockLevelActionTypes =
    [
        InventoryQuantityChanged,
        InventoryTransferred,
        InventoryDiscarded,
    ];
}
