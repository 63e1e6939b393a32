/*
 * Defines a per-company sync contract and a fallback engine that stays disabled.
 */
namespace TorraNex.Sync;

public interface ISyncEngine
{
    bool IsEnabled { get; }

    Task<SyncResult> RunSyncAsync(Guid companyId, CancellationToken cancellationToken = default);
}

public sealed class NullSyncEngine : ISyncEngine
{
    public bool IsEnabled => false;

    /// <summary>
    /// Returns an already-completed task with Success false rather than throwing.
    /// </summary>
    public Task<SyncResult> RunSyncAsync(Guid companyId, CancellationToken cancellationToken = default)
        => Task.FromResult(new SyncResult(false, "Sync is not configured."));
}
