namespace TorraNex.Data
{
    /// <summary>
    /// Stages append-only audit rows on a context; the caller's SaveChanges writes them.
    /// </summary>
    public interface IAuditWriter
    {
        void Append(
            BrickDbContext db,
            Guid? companyId,
            Guid? actorUserId,
            string actionType,
            string entityType,
            Guid? entityId,
            string summary,
            string? detailsJson = null);
    }
}
