/*
 * Records one audit entry: the actor, the time, the action key, the target entity, a readable
 * summary and optional JSON details. CompanyId, ActorUserId and EntityId are nullable, so an event
 * can be saved without a workspace, user or entity.
 */
namespace TorraNex.Core.Entities;

public class AuditEvent
{
    public Guid Id { get; set; }

    public Guid? CompanyId { get; set; }

    public DateTimeOffset OccurredAtUtc { get; set; }

    public Guid? ActorUserId { get; set; }

    /// <summary>Machine-readable action key (see <see cref="Audit.AuditActionTypes"/>).</summary>
    public string ActionType { get; set; } = string.Empty;

    public string EntityType { get; set; } = string.Empty;

    public Guid? EntityId { get; set; }

    public string Summary { get; set; } = string.Empty;

    /// <summary>Optional structured payload (JSON) for tooling/export.</summary>
    public string? DetailsJson { get; set; }

    public Company? Company { get; set; }

    public User? Actor { get; set; }
}
