using TorraNex.Core.Enums;

namespace TorraNex.Desktop.Services;

/// <summary>UI row for choosing which company workspace to open after sign-in.</summary>
public sealed class CompanyChoice
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    public required UserRole Role { get; init; }

    public required Guid OwnerUserId { get; init; }

    /// <summary>
    /// Returns the company name so the row shows it directly when bound as an item in a list or
    /// combo box.
    /// </summary>
    public override string ToString() => Name;
}
