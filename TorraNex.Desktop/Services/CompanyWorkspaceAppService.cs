using System.Text.Json;
using TorraNex.Core.Audit;
using TorraNex.Core.Entities;
using TorraNex.Core.Enums;
using TorraNex.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

/// <summary>
/// Each call opens its own short-lived context from the factory, so instances hold no database
/// state between calls.
/// </summary>
public sealed class CompanyWorkspaceAppService
{
    private readonly IDbContextFactory<BrickDbContext> _factory;
    private readonly IAuditWriter _audit;

    public CompanyWorkspaceAppService(
        IDbContextFactory<BrickDbContext> factory,
        IAuditWriter audit)
    {
        _factory = factory;
        _audit = audit;
    }

    /// <summary>Owner-only: removes company and all scoped data (audit rows for the company are deleted too).</summary>
    public bool TryDeleteCompanyAsOwner(Guid actingUserId, Guid companyId, out string? error)
    {
        error = null;
        using var db = _factory.CreateDbContext();
        var company = db.Companies.AsNoTracking().FirstOrDefault(c => c.Id == companyId);
        if (company is null)
        {
            error = "Company was not found.";
            return false;
        }

        if (company.OwnerUserId != actingUserId)
        {
            error = "Only the company owner can delete this workspace.";
            return false;
        }

        var cname = company.Name;
        using var tx = db.Database.BeginTransaction();
        try
        {
            // The deletion audit row is filed under no company, so the delete of the company's
            // audit rows below leaves it in place.
            _audit.Append(db, null, actingUserId, AuditActionTypes.CompanyDeleted, "Company", companyId, $"Company deleted: {cname}", JsonSerializer.Serialize(new { companyId, name = cname }));
            db.SaveChanges();

            // Bulk deletes bypass the change tracker and run immediately, so dependent rows go
            // first: movements and per-site quantities before items, and items before the company.
            db.StockMovements.Where(x => x.CompanyId == companyId).ExecuteDelete();
            var itemIds = db.Items.Where(i => i.CompanyId == companyId).Select(i => i.Id).ToList();
            // Skipped when the company has no items, so no delete with an empty id list is sent.
            if (itemIds.Count > 0)
                db.ItemSiteQuantities.Where(q => itemIds.Contains(q.ItemId)).ExecuteDelete();
            db.Items.Where(i => i.CompanyId == companyId).ExecuteDelete();
            db.Categories.Where(c => c.CompanyId == companyId).ExecuteDelete();
            db.Sites.Where(s => s.CompanyId == companyId).ExecuteDelete();
            db.UserLegalAcceptances.Where(u => u.CompanyId == companyId).ExecuteDelete();
            db.CompanyMemberships.Where(m => m.CompanyId == companyId).ExecuteDelete();
            // The append-only trigger refuses this delete, so it is lifted for it alone and installed
            // again before the commit; a rollback restores it as well.
            db.Database.ExecuteSqlRaw("DROP TRIGGER IF EXISTS audit_events_before_delete");
            db.AuditEvents.Where(a => a.CompanyId == companyId).ExecuteDelete();
            AuditTriggerInstaller.EnsureInstalled(db.Database);
            db.Companies.Where(c => c.Id == companyId).ExecuteDelete();

            tx.Commit();
        }
        catch (Exception ex)
        {
            // Rolls back the audit row and every bulk delete, leaving the company fully intact
            // when any step fails.
            tx.Rollback();
            error = "Could not delete the company: " + ex.Message;
            return false;
        }

        return true;
    }

    /// <summary>Non-owner removes themselves from this company membership.</summary>
    public bool TryLeaveCompany(Guid actingUserId, Guid companyId, out string? error)
    {
        error = null;
        using var db = _factory.CreateDbContext();
        var company = db.Companies.AsNoTracking().FirstOrDefault(c => c.Id == companyId);
        if (company is null)
        {
            error = "Company was not found.";
            return false;
        }

        if (company.OwnerUserId == actingUserId)
        {
            error = "Owners should delete the company to remove it, not leave it.";
            return false;
        }

        // The count, the delete and the audit row share one transaction: two last super users
        // leaving at once cannot both see a count of two, and a failed save removes nothing.
        using var tx = db.Database.BeginTransaction();
        var membership = db.CompanyMemberships.FirstOrDefault(m => m.UserId == actingUserId && m.CompanyId == companyId);
        if (membership is null)
        {
            error = "You are not a member of this company.";
            return false;
        }

        if (membership.Role == UserRole.SuperUser)
        {
            // Counts the leaver as well, so a count of one means they are the only super user and
            // leaving would leave none.
            var superUsers = db.CompanyMemberships.Count(m => m.CompanyId == companyId && m.Role == UserRole.SuperUser);
            if (superUsers <= 1)
            {
                error = "Assign another super user before leaving this company.";
                return false;
            }
        }

        // Queued on the tracked context; it is written by SaveChanges, after the bulk delete, and
        // both are committed together.
        _audit.Append(db, companyId, actingUserId, AuditActionTypes.UserLeftCompany, nameof(CompanyMembership), companyId, $"User left company: {company.Name}", null);
        db.CompanyMemberships.Where(m => m.UserId == actingUserId && m.CompanyId == companyId).ExecuteDelete();
        db.SaveChanges();
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Uses the same owner and last-super-user rules as TryLeaveCompany, so the option is hidden
    /// exactly when leaving would be refused.
    /// </summary>
    public bool CanShowLeaveCompany(Guid actingUserId, Guid companyId, UserRole role, Guid ownerUserId)
    {
        if (ownerUserId == actingUserId)
            return false;
        if (role != UserRole.SuperUser)
            return true;
        using var db = _factory.CreateDbContext();
        var superUsers = db.CompanyMemberships.Count(m => m.CompanyId == companyId && m.Role == UserRole.SuperUser);
        return superUsers > 1;
    }
}
