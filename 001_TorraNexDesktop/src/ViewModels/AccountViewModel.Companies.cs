namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// Daten für eine Zeile im Firmen-Panel der Account-Seite.
/// </summary>
public sealed class AccountCompanyRow
{
    /// <summary>
    /// Both required properties must be set in every object initializer, or compilation fails.
    /// </summary>
    public required Services.CompanyChoice Company { get; init; }
    public required string RoleLabel { get; init; }
    public bool IsActive { get; init; }

    public string ActiveBadgeText { get; init; } = "";
    public bool CanDeleteCompany { get; init; }
    public bool CanLeaveCompany { get; init; }
}
