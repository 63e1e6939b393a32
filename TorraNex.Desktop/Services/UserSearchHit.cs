/*
 * Immutable value holding one user's id and email address.
 */
namespace TorraNex.Desktop.Services;

/// <summary>
/// Record equality compares both fields, with Email matched case-sensitively.
/// </summary>
public sealed record UserSearchHit(Guid UserId, string Email);
