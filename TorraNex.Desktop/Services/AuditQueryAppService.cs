/*
 * Reads inventory audit events for one company after checking the caller's role and company
 * membership, and pairs each event with its actor's username. Both public queries follow the same
 * steps: a role check, then a membership check, then database-side filters on company, the three
 * inventory action types and an optional summary substring. Next comes a left join to users, then
 * in-memory date filtering through PassesUtc and newest-first ordering. Query caps the returned
 * rows at StockAuditMaxRows and also reports the count before the cap, while QueryStockAuditAll
 * returns every match. Each call creates and disposes its own context from the factory.
 */
using TorraNex.Core.Audit;
using TorraNex.Core.Entities;
using TorraNex.Core.Enums;
using TorraNex.Core.Security;
using TorraNex.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

/// <summary>Read-only audit queries (no mutation).</summary>
public sealed class AuditQueryAppService
{
    /// <summary>
    /// Row cap for Query only; the count returned beside the rows is taken before this cap, so a
    /// caller can detect truncation by comparing the two.
    /// </summary>
    public const int StockAuditMaxRows = 2000;

    /// <summary>
    /// Contexts come from this factory per call, so no context outlives a query.
    /// </summary>
    private readonly IDbContextFactory<BrickDbContext> _factory;

    public AuditQueryAppService(IDbContextFactory<BrickDbContext> factory) => _factory = factory;

    /// <summary>Stock ledger events for the company, newest first, capped at <see cref="StockAuditMaxRows"/> rows.</summary>
    public (IReadOnlyList<AuditRowDto> Rows, int MatchingCountCapped) Query(
        Guid companyId,
        Guid userId,
        UserRole role,
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        string? summaryContains)
    {
        // The role check runs before any context is created, so a refused role never reaches the
        // database.
        if (!Permissions.CanViewAuditTrail(role))
            throw new InvalidOperationException("Not allowed.");

        using var db = _factory.CreateDbContext();
        // A permitted role is not enough on its own: without a membership row linking this user to
        // this company, the query throws.
        var ok = db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId);
        if (!ok)
            throw new InvalidOperationException("No membership for company.");

        // Company and action-type filters stay in the IQueryable, so they run in the database.
        IQueryable<AuditEvent> q = db.AuditEvents.AsNoTracking()
            .Where(a => a.CompanyId == companyId)
            .Where(a =>
                a.ActionType == AuditActionTypes.InventoryQuantityChanged
                || a.ActionType == AuditActionTypes.InventoryTransferred
                || a.ActionType == AuditActionTypes.InventoryDiscarded);

        if (!string.IsNullOrWhiteSpace(summaryContains))
        {
            // Null or whitespace-only input skips this filter; otherwise surrounding spaces are
            // dropped, so "  moved " searches for "moved".
            var needle = summaryContains.Trim();
            q = q.Where(a => a.Summary.Contains(needle));
        }

        // GroupJoin with DefaultIfEmpty is a left join, so events with no ActorUserId or no
        // matching user are kept with a null ActorUsername. The ToList before the date filter
        // loads every row that passed the database filters, and the from/to bounds are then
        // applied in memory.
        var joined = q.GroupJoin(
            db.Users.AsNoTracking(),
            a => a.ActorUserId,
            u => (Guid?)u.Id,
            (a, actors) => new { a, actors })
            .SelectMany(t => t.actors.DefaultIfEmpty(), (t, u) => new
            {
                t.a.Id,
                t.a.OccurredAtUtc,
                t.a.ActorUserId,
                ActorUsername = u != null ? u.EmailOrUsername : null,
                t.a.ActionType,
                t.a.EntityType,
                t.a.EntityId,
                t.a.Summary
            })
            .ToList()
            .Where(x => PassesUtc(x.OccurredAtUtc, fromUtc, toUtc))
            .ToList();

        // Counted after the date filter but before Take; for example, 2500 matches give total 2500
        // and 2000 rows.
        var total = joined.Count;
        var rows = joined
            .OrderByDescending(x => x.OccurredAtUtc)
            .Take(StockAuditMaxRows)
            .Select(x => new AuditRowDto(
                x.Id,
                x.OccurredAtUtc,
                x.ActorUserId,
                x.ActorUsername,
                x.ActionType,
                x.EntityType,
                x.EntityId,
                x.Summary))
            .ToList();

        return (rows, total);
    }

    /// <summary>Same filters as <see cref="Query"/> but returns all matching stock rows.</summary>
    public IReadOnlyList<AuditRowDto> QueryStockAuditAll(
        Guid companyId,
        Guid userId,
        UserRole role,
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        string? summaryContains)
    {
        if (!Permissions.CanViewAuditTrail(role))
            throw new InvalidOperationException("Not allowed.");

        using var db = _factory.CreateDbContext();
        var ok = db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId);
        if (!ok)
            throw new InvalidOperationException("No membership for company.");

        IQueryable<AuditEvent> q = db.AuditEvents.AsNoTracking()
            .Where(a => a.CompanyId == companyId)
            .Where(a =>
                a.ActionType == AuditActionTypes.InventoryQuantityChanged
                || a.ActionType == AuditActionTypes.InventoryTransferred
                || a.ActionType == AuditActionTypes.InventoryDiscarded);

        if (!string.IsNullOrWhiteSpace(summaryContains))
        {
            var needle = summaryContains.Trim();
            q = q.Where(a => a.Summary.Contains(needle));
        }

        // Same pipeline as Query, with ordering applied in memory and no row cap.
        var joined = q.GroupJoin(
            db.Users.AsNoTracking(),
            a => a.ActorUserId,
            u => (Guid?)u.Id,
            (a, actors) => new { a, actors })
            .SelectMany(t => t.actors.DefaultIfEmpty(), (t, u) => new
            {
                t.a.Id,
                t.a.OccurredAtUtc,
                t.a.ActorUserId,
                ActorUsername = u != null ? u.EmailOrUsername : null,
                t.a.ActionType,
                t.a.EntityType,
                t.a.EntityId,
                t.a.Summary
            })
            .ToList()
            .Where(x => PassesUtc(x.OccurredAtUtc, fromUtc, toUtc))
            .OrderByDescending(x => x.OccurredAtUtc);

        // Materializes the ordered sequence once into the returned list.
        return joined.Select(x => new AuditRowDto(
            x.Id,
            x.OccurredAtUtc,
            x.ActorUserId,
            x.ActorUsername,
            x.ActionType,
            x.EntityType,
            x.EntityId,
            x.Summary)).ToList();
    }

    /// <summary>
    /// Null bounds are open, and both ends are inclusive, so an event exactly at from or to passes.
    /// DateTimeOffset compares instants, so bounds in other offsets still line up with UTC times.
    /// </summary>
    internal static bool PassesUtc(DateTimeOffset occurred, DateTimeOffset? from, DateTimeOffset? to)
    {
        // Inclusive bounds.
        if (from.HasValue && occurred < from.Value)
            return false;
        if (to.HasValue && occurred > to.Value)
            return false;
        return true;
    }

    /// <summary>
    /// Row shape shared by both queries; ActorUsername is null when the actor is absent or
    /// unmatched.
    /// </summary>
    public sealed record AuditRowDto(
        Guid Id,
        DateTimeOffset OccurredAtUtc,
        Guid? ActorUserId,
        string? ActorUsername,
        string ActionType,
        string EntityType,
        Guid? EntityId,
        string Summary);
}
