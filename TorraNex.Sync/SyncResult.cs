/*
 * Carries a sync run's outcome flag and a human-readable message.
 */
namespace TorraNex.Sync;

public sealed record SyncResult(bool Success, string Message);
