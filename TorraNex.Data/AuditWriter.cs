/*
 * Queues a new audit event on the caller's context with a fresh id and the current UTC time.
 * Nothing is saved here, so the caller's SaveChanges commits it together with its other changes.
 */
using TorraNex.Core.Entities;

namespace TorraNex.Data
{
    public sealed class AuditWriter : IAuditWriter
    {
        public void Append(
            BrickDbContext db,
            Guid? companyId,
            Guid? actorUserId,
            string actionType,
            string entityType,
            Guid? entityId,
            string summary,
            string? detailsJson = null)
        {
            // Because the table rejects updates, whatever is set here, including the timestamp
            // taken at the call rather than at save, is final once saved.
            db.AuditEvents.Add(new AuditEvent
            {
                Id = Guid.NewGuid(),
                CompanyId = companyId,
                OccurredAtUtc = DateTimeOffset.UtcNow,
                ActorUserId = actorUserId,
                ActionType = actionType,
                EntityType = entityType,
                EntityId = entityId,
                Summary = summary,
                DetailsJson = detailsJson
            });
        }
    }
}
