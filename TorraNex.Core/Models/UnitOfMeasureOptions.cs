namespace TorraNex.Core.Models;

/// <summary>
/// Unit codes offered by the item editor; "EA" comes first as the default unit of a new item.
/// </summary>
public static class UnitOfMeasureOptions
{
    public static readonly IReadOnlyList<string> Standard =
        ["EA", "BOX", "PK", "SET", "PR", "ROLL", "KG", "G", "L", "ML", "M", "CM", "M2", "M3", "H"];
}
