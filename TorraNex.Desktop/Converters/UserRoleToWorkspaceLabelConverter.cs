/*
 * Turns a bound UserRole into the label the workspace uses for it, through
 * UserRoleWorkspaceLabel.Format; the conversion runs one way only.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using TorraNex.Core.Enums;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Desktop.Converters;

/// <summary>Shows a role as the workspace names it (<see cref="UserRoleWorkspaceLabel"/>).</summary>
public sealed class UserRoleToWorkspaceLabelConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a UserRole, null included, passes through unchanged.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is UserRole role ? UserRoleWorkspaceLabel.Format(role) : value;

    /// <summary>
    /// Turning a label back into a role throws, so bindings must stay one-way.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
