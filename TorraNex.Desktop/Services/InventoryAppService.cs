/*
 * Reads and changes per-site stock quantities for a company's items, opening a fresh EF Core
 * context from the injected factory for each call. All public methods except GetSitesForCompany
 * first require a membership row linking the user to the company. LoadItems and every mutating
 * method also check a role permission before they touch data. Quantities live in ItemSiteQuantity
 * rows, which are created on first write. Each mutating call passes its own context to the audit
 * writer before SaveChanges. Transfers and discards run inside an execution strategy and an
 * explicit transaction, record a StockMovement, and change stock through ApplyQuantityDelta, which
 * enforces the company's negative-stock setting.
 */
using System.Text.Json;
using TorraNex.Core.Audit;
using TorraNex.Core.Entities;
using TorraNex.Core.Enums;
using TorraNex.Core.Security;
using TorraNex.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

public sealed class InventoryAppService
{
    /// <summary>
    /// Each method creates its own short-lived context from this factory and disposes it when the
    /// method returns, so no tracked state is carried between calls.
    /// </summary>
    private readonly IDbContextFactory<BrickDbContext> _factory;
    private readonly IAuditWriter _audit;

    public InventoryAppService(IDbContextFactory<BrickDbContext> factory, IAuditWriter audit)
    {
        _factory = factory;
        _audit = audit;
    }

    /// <summary>
    /// Performs no membership or permission check and returns the company's sites ordered by name,
    /// or an empty list if it has none.
    /// </summary>
    public IReadOnlyList<SiteDto> GetSitesForCompany(Guid companyId)
    {
        using var db = _factory.CreateDbContext();
        return db.Sites.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .OrderBy(s => s.Name)
            .Select(s => new SiteDto(s.Id, s.Name))
            .ToList();
    }

    /// <summary>
    /// Returns one row per matching item, ordered by code, with a quantity for every site of the
    /// company. A null or whitespace-only search applies no text filter. Even though it only reads,
    /// it requires edit permission as well as membership.
    /// </summary>
    public IReadOnlyList<ItemRowDto> LoadItems(Guid companyId, Guid userId, string? search, UserRole role, bool consumablesOnly = false, bool onlyWithPositiveStock = false)
    {
        if (!Permissions.CanEditInventory(role))
            throw new InvalidOperationException("Not allowed.");
        using var db = _factory.CreateDbContext();
        var member = db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId);
        if (!member) throw new InvalidOperationException("No membership for company.");

        // Site ids are loaded up front so that each row gets an entry for every site, including
        // sites that have no quantity row for that item.
        var siteIds = db.Sites.AsNoTracking().Where(s => s.CompanyId == companyId).Select(s => s.Id).ToList();
        IQueryable<Item> q = db.Items.AsNoTracking()
            .Include(i => i.Category)
            .Where(i => i.CompanyId == companyId);
        if (consumablesOnly)
            q = q.Where(i => i.IsConsumable);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            var lower = t.ToLowerInvariant();
            // The search text is trimmed and lowercased, and both columns are lowercased, so the
            // substring match ignores case. For example, " bOlt " becomes "bolt" and matches code
            // "BOLT-10".
            q = q.Where(i => i.Code.ToLower().Contains(lower) || i.Name.ToLower().Contains(lower));
        }

        var items = q.OrderBy(i => i.Code).ToList();
        var itemIds = items.Select(i => i.Id).ToList();
        // All quantities for the loaded items come back in one query through the Contains filter.
        // They are then grouped in memory into a map of item id to (site id to quantity).
        var quantities = db.ItemSiteQuantities.AsNoTracking()
            .Where(x => itemIds.Contains(x.ItemId))
            .ToList()
            .GroupBy(x => x.ItemId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(r => r.SiteId, r => r.Quantity));

        var list = new List<ItemRowDto>();
        foreach (var item in items)
        {
            var dict = new Dictionary<Guid, decimal>();
            foreach (var sid in siteIds)
            {
                // A missing quantity row counts as zero. Rows for sites outside siteIds are
                // ignored.
                if (quantities.TryGetValue(item.Id, out var byS) && byS.TryGetValue(sid, out var q2))
                    dict[sid] = q2;
                else
                    dict[sid] = 0m;
            }

            // The filter tests the total across sites, not each site. With +5 at one site and -5
            // at another, the sum is 0 and the item is dropped even though one site holds stock.
            if (onlyWithPositiveStock && dict.Values.Sum() <= 0m)
                continue;

            list.Add(new ItemRowDto(
                item.Id,
                item.Code,
                item.Name,
                item.Category.Name,
                item.UnitOfMeasure,
                item.IsConsumable,
                dict));
        }

        return list;
    }

    /// <summary>
    /// Overwrites the absolute quantity at one site rather than applying a delta, and writes an
    /// audit entry but no StockMovement. The company, item and site lookups use First, so an id
    /// that is unknown or belongs to another company throws.
    /// </summary>
    public void SetSiteQuantity(Guid companyId, Guid userId, UserRole role, Guid itemId, Guid siteId, decimal newQty)
    {
        if (!Permissions.CanEditInventory(role))
            throw new InvalidOperationException("Not allowed.");

        using var db = _factory.CreateDbContext();
        var member = db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId);
        if (!member) throw new InvalidOperationException("No membership for company.");

        var company = db.Companies.First(c => c.Id == companyId);
        var item = db.Items.First(i => i.Id == itemId && i.CompanyId == companyId);
        var site = db.Sites.First(s => s.Id == siteId && s.CompanyId == companyId);

        var row = db.ItemSiteQuantities.FirstOrDefault(x => x.ItemId == itemId && x.SiteId == siteId);
        // With no existing row, the previous quantity reported in the audit is 0.
        var oldQty = row?.Quantity ?? 0m;

        // Only the target value is checked. Setting -3 throws when negatives are disallowed, while
        // setting 0 is accepted.
        if (!company.AllowNegativeStock && newQty < 0)
            throw new InvalidOperationException("Negative stock is not allowed for this company.");

        var now = DateTimeOffset.UtcNow;
        if (row is null)
        {
            row = new ItemSiteQuantity
            {
                ItemId = itemId,
                SiteId = siteId,
                Quantity = newQty,
                UpdatedAtUtc = now
            };
            db.ItemSiteQuantities.Add(row);
        }
        else
        {
            row.Quantity = newQty;
            row.UpdatedAtUtc = now;
        }

        // The summary text and the JSON detail both carry the old and new values, for example
        // "Quantity at Main: 4 → 10".
        _audit.Append(
            db,
            companyId,
            userId,
            AuditActionTypes.InventoryQuantityChanged,
            "Item",
            itemId,
            $"Quantity at {site.Name}: {oldQty} → {newQty}",
            JsonSerializer.Serialize(new { SiteId = siteId, Old = oldQty, New = newQty }));

        db.SaveChanges();
    }

    /// <summary>
    /// Argument checks run before any database access: the two sites must differ and the quantity
    /// must be greater than zero.
    /// </summary>
    public void TransferBetweenSites(Guid companyId, Guid userId, UserRole role, Guid itemId, Guid fromSiteId, Guid toSiteId, decimal quantity)
    {
        if (!Permissions.CanEditInventory(role))
            throw new InvalidOperationException("Not allowed.");
        if (fromSiteId == toSiteId)
            throw new InvalidOperationException("Choose two different sites.");
        if (quantity <= 0)
            throw new InvalidOperationException("Quantity must be positive.");

        using var db = _factory.CreateDbContext();
        var member = db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId);
        if (!member) throw new InvalidOperationException("No membership for company.");

        // Every lookup is scoped to the company, so an item or site id from another company makes
        // First throw before any change is made.
        var company = db.Companies.First(c => c.Id == companyId);
        var item = db.Items.First(i => i.Id == itemId && i.CompanyId == companyId);
        var fromSite = db.Sites.First(s => s.Id == fromSiteId && s.CompanyId == companyId);
        var toSite = db.Sites.First(s => s.Id == toSiteId && s.CompanyId == companyId);

        // When a retrying execution strategy is configured, EF Core requires a user-started
        // transaction to run inside the strategy, so the whole read, modify and save sequence is
        // wrapped in Execute.
        var strategy = db.Database.CreateExecutionStrategy();
        strategy.Execute(() =>
        {
            using var tx = db.Database.BeginTransaction();
            try
            {
                var now = DateTimeOffset.UtcNow;
                var fromRow = db.ItemSiteQuantities.FirstOrDefault(x => x.ItemId == itemId && x.SiteId == fromSiteId);
                var fromQty = fromRow?.Quantity ?? 0m;
                // Gives a specific message before ApplyQuantityDelta repeats an equivalent check
                // on the result. For example, with 3 at the source and a transfer of 5, it throws
                // here.
                if (!company.AllowNegativeStock && fromQty < quantity)
                    throw new InvalidOperationException("Insufficient quantity at source site.");

                // Both calls only stage changes on tracked or added entities. Nothing reaches the
                // database until SaveChanges below.
                ApplyQuantityDelta(db, company, itemId, fromSiteId, -quantity, now);
                ApplyQuantityDelta(db, company, itemId, toSiteId, quantity, now);

                // The id is generated in code so the audit entry can reference the movement before
                // it is saved.
                var movementId = Guid.NewGuid();
                db.StockMovements.Add(new StockMovement
                {
                    Id = movementId,
                    CompanyId = companyId,
                    ItemId = itemId,
                    MovementType = StockMovementType.Transfer,
                    FromSiteId = fromSiteId,
                    ToSiteId = toSiteId,
                    Quantity = quantity,
                    Reason = null,
                    ReasonCode = null,
                    OccurredAtUtc = now,
                    ActorUserId = userId
                });

                _audit.Append(
                    db,
                    companyId,
                    userId,
                    AuditActionTypes.InventoryTransferred,
                    "StockMovement",
                    movementId,
                    $"Transfer {quantity} from {fromSite.Name} to {toSite.Name}",
                    JsonSerializer.Serialize(new { ItemId = itemId, FromSiteId = fromSiteId, ToSiteId = toSiteId, Quantity = quantity }));

                // Any exception in the block, including the validation throws above, rolls back
                // the transaction and is rethrown to the caller.
                db.SaveChanges();
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        });
    }

    /// <summary>
    /// The reason is required after trimming. A blank or whitespace reason code is stored as null,
    /// otherwise it is trimmed.
    /// </summary>
    public void DiscardAtSite(Guid companyId, Guid userId, UserRole role, Guid itemId, Guid siteId, decimal quantity, string reason, string? reasonCode = null)
    {
        if (!Permissions.CanEditInventory(role))
            throw new InvalidOperationException("Not allowed.");
        reason = reason.Trim();
        if (reason.Length == 0)
            throw new InvalidOperationException("Discard reason is required.");
        if (quantity <= 0)
            throw new InvalidOperationException("Quantity must be positive.");

        using var db = _factory.CreateDbContext();
        var member = db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId);
        if (!member) throw new InvalidOperationException("No membership for company.");

        var company = db.Companies.First(c => c.Id == companyId);
        var item = db.Items.First(i => i.Id == itemId && i.CompanyId == companyId);
        var site = db.Sites.First(s => s.Id == siteId && s.CompanyId == companyId);

        var strategy = db.Database.CreateExecutionStrategy();
        strategy.Execute(() =>
        {
            using var tx = db.Database.BeginTransaction();
            try
            {
                var now = DateTimeOffset.UtcNow;
                var curRow = db.ItemSiteQuantities.FirstOrDefault(x => x.ItemId == itemId && x.SiteId == siteId);
                var cur = curRow?.Quantity ?? 0m;
                // Same early check as in transfers. For example, 2 on hand and a discard of 3
                // throws when negatives are disallowed.
                if (!company.AllowNegativeStock && cur < quantity)
                    throw new InvalidOperationException("Insufficient quantity to discard.");

                ApplyQuantityDelta(db, company, itemId, siteId, -quantity, now);

                var movementId = Guid.NewGuid();
                db.StockMovements.Add(new StockMovement
                {
                    Id = movementId,
                    CompanyId = companyId,
                    ItemId = itemId,
                    MovementType = StockMovementType.Discard,
                    FromSiteId = siteId,
                    ToSiteId = null,
                    Quantity = quantity,
                    Reason = reason,
                    ReasonCode = string.IsNullOrWhiteSpace(reasonCode) ? null : reasonCode.Trim(),
                    OccurredAtUtc = now,
                    ActorUserId = userId
                });

                // Only the audit summary is shortened, to the first 200 characters plus an
                // ellipsis. The movement and the JSON detail keep the full reason.
                var brief = reason.Length > 200 ? reason[..200] + "…" : reason;
                _audit.Append(
                    db,
                    companyId,
                    userId,
                    AuditActionTypes.InventoryDiscarded,
                    "StockMovement",
                    movementId,
                    $"Discarded {quantity} at {site.Name}: {brief}",
                    JsonSerializer.Serialize(new { ItemId = itemId, SiteId = siteId, Quantity = quantity, Reason = reason }));

                db.SaveChanges();
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        });
    }

    /// <summary>
    /// Adds delta to the current quantity, treating a missing row as 0, and creates the row if
    /// needed. It rejects a negative result unless the company allows it, for example current 2
    /// with delta -5 gives -3 and throws. It stages changes only; the caller saves.
    /// </summary>
    private static void ApplyQuantityDelta(BrickDbContext db, Company company, Guid itemId, Guid siteId, decimal delta, DateTimeOffset now)
    {
        var row = db.ItemSiteQuantities.FirstOrDefault(x => x.ItemId == itemId && x.SiteId == siteId);
        var cur = row?.Quantity ?? 0m;
        var next = cur + delta;
        if (!company.AllowNegativeStock && next < 0)
            throw new InvalidOperationException("Operation would make quantity negative.");
        if (row is null)
        {
            db.ItemSiteQuantities.Add(new ItemSiteQuantity
            {
                ItemId = itemId,
                SiteId = siteId,
                Quantity = next,
                UpdatedAtUtc = now
            });
        }
        else
        {
            row.Quantity = next;
            row.UpdatedAtUtc = now;
        }
    }

    /// <summary>
    /// Uses a separate permission from inventory edits, and records the change with no JSON detail.
    /// </summary>
    public void SetAllowNegativeStock(Guid companyId, Guid userId, UserRole role, bool allow)
    {
        if (!Permissions.CanToggleNegativeStock(role))
            throw new InvalidOperationException("Not allowed.");

        using var db = _factory.CreateDbContext();
        var member = db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId);
        if (!member) throw new InvalidOperationException("No membership for company.");

        var c = db.Companies.First(x => x.Id == companyId);
        // The previous value is captured before overwriting, so the audit text reads like "False →
        // True".
        var old = c.AllowNegativeStock;
        c.AllowNegativeStock = allow;
        c.UpdatedAtUtc = DateTimeOffset.UtcNow;
        _audit.Append(db, companyId, userId, AuditActionTypes.AllowNegativeStockToggled, "Company", companyId,
            $"AllowNegativeStock: {old} → {allow}", null);
        db.SaveChanges();
    }

    /// <summary>
    /// Requires membership only, with no role check. Returns id and name pairs ordered by name.
    /// </summary>
    public IReadOnlyList<(Guid Id, string Name)> GetCategories(Guid companyId, Guid userId)
    {
        using var db = _factory.CreateDbContext();
        if (!db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId))
            throw new InvalidOperationException("No membership for company.");
        return db.Categories.AsNoTracking()
            .Where(c => c.CompanyId == companyId)
            .OrderBy(c => c.Name)
            .Select(c => new ValueTuple<Guid, string>(c.Id, c.Name))
            .ToList();
    }

    public bool GetAllowNegativeStock(Guid companyId, Guid userId)
    {
        using var db = _factory.CreateDbContext();
        if (!db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId))
            throw new InvalidOperationException("No membership for company.");
        // First throws if no company with this id exists.
        return db.Companies.AsNoTracking().Where(c => c.Id == companyId).Select(c => c.AllowNegativeStock).First();
    }

    public sealed record SiteDto(Guid Id, string Name);

    /// <summary>
    /// QuantitiesBySite is keyed by site id and holds an entry, possibly 0, for every site the
    /// company had when the rows were loaded.
    /// </summary>
    public sealed record ItemRowDto(
        Guid ItemId,
        string Code,
        string Name,
        string CategoryName,
        string Uom,
        bool IsConsumable,
        IReadOnlyDictionary<Guid, decimal> QuantitiesBySite);
}
