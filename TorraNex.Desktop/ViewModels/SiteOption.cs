namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// A picker entry for a site filter — either a concrete
/// site, or the special "All sites" row.
/// </summary>
public sealed record SiteOption(string Display, Guid? SiteId, bool IsAllSites)
{
    /// <summary>
    /// Records otherwise print all members; this lets pickers show just the label.
    /// </summary>
    public override string ToString() => Display;
}
