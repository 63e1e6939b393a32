/*
 * Stores one application preference as a string key and a string value.
 */
namespace TorraNex.Core.Entities;

public class AppPreference
{
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
