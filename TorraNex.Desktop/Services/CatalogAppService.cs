/*
 * Reads and changes one company's catalog of items, categories and sites. Each call gets its own
 * short-lived database context from Open, which refuses a false permission flag first and a
 * missing company membership second. Every change validates its input, edits tracked entities,
 * passes the same context to the audit writer and then calls SaveChanges once. List methods read
 * without tracking and return the nested row records.
 */
using TorraNex.Core.Audit;
using TorraNex.Core.Entities;
using TorraNex.Core.Enums;
using TorraNex.Core.Security;
using TorraNex.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

/// <summary>
/// Items, categories and sites of one company. Reading needs catalog browse rights, every change
/// needs company-settings rights; names and codes are unique per company ignoring case, as on import.
/// </summary>
public sealed class CatalogAppService
{
    /// <summary>
    /// No context is kept between calls; each method creates one and disposes it with using.
    /// </summary>
    private readonly IDbContextFactory<BrickDbContext> _factory;
    /// <summary>
    /// Receives the open context with each entry, before that context's single SaveChanges.
    /// </summary>
    private readonly IAuditWriter _audit;

    public CatalogAppService(IDbContextFactory<BrickDbContext> factory, IAuditWriter audit)
    {
        _factory = factory;
        _audit = audit;
    }

    /// <summary>
    /// Browse rights are enough to read, and Open checks them before any query runs.
    /// </summary>
    public IReadOnlyList<CategoryRow> ListCategories(Guid companyId, Guid userId, UserRole role)
    {
        using var db = Open(companyId, userId, Permissions.CanBrowseWorkspaceCatalog(role));
        // IsSystem is passed on so the caller can tell which categories refuse rename and delete.
        return db.Categories.AsNoTracking()
            .Where(c => c.CompanyId == companyId)
            .OrderBy(c => c.Name)
            .Select(c => new CategoryRow(c.Id, c.Name, c.IsSystem))
            .ToList();
    }

    public IReadOnlyList<CatalogItemRow> ListCatalogItems(Guid companyId, Guid userId, UserRole role)
    {
        using var db = Open(companyId, userId, Permissions.CanBrowseWorkspaceCatalog(role));
        // Reading Category!.Name inside the projection makes the query join the category, so
        // CategoryName arrives in the same round trip.
        return db.Items.AsNoTracking()
            .Where(i => i.CompanyId == companyId)
            .OrderBy(i => i.Code)
            .Select(i => new CatalogItemRow(i.Id, i.Code, i.Name, i.CategoryId, i.Category!.Name, i.UnitOfMeasure, i.IsConsumable))
            .ToList();
    }

    public void CreateItem(Guid companyId, Guid userId, UserRole role, string code, string name, Guid categoryId, string uom, bool isConsumable)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        // One timestamp feeds CreatedAtUtc here and UpdatedAtUtc through ApplyItem, so a new item
        // starts with both equal.
        var now = DateTimeOffset.UtcNow;
        var item = new Item { Id = Guid.NewGuid(), CompanyId = companyId, CreatedAtUtc = now };
        // ApplyItem runs before Add, so a failed check throws before anything is added or saved.
        ApplyItem(db, companyId, item, code, name, categoryId, uom, isConsumable, now);
        db.Items.Add(item);
        // The id was set before Add, so the audit entry can name it before saving; Code and Name
        // are the trimmed values ApplyItem stored.
        _audit.Append(db, companyId, userId, AuditActionTypes.ItemCreated, nameof(Item), item.Id, $"Item created: {item.Code} {item.Name}");
        db.SaveChanges();
    }

    public void UpdateItem(Guid companyId, Guid userId, UserRole role, Guid itemId, string code, string name, Guid categoryId, string uom, bool isConsumable)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        // First throws when the id is unknown or belongs to another company, so an item of one
        // company cannot be edited through another.
        var item = db.Items.First(i => i.Id == itemId && i.CompanyId == companyId);
        // The item's own id is left out of the duplicate check, so it may keep its code or change
        // only its case.
        ApplyItem(db, companyId, item, code, name, categoryId, uom, isConsumable, DateTimeOffset.UtcNow);
        _audit.Append(db, companyId, userId, AuditActionTypes.ItemUpdated, nameof(Item), item.Id, $"Item updated: {item.Code} {item.Name}");
        db.SaveChanges();
    }

    /// <summary>The item's quantity rows go with it, in the same save as the audit row.</summary>
    public void DeleteItem(Guid companyId, Guid userId, UserRole role, Guid itemId)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        // Matched by id and company, as in UpdateItem; an unknown id throws before anything is
        // removed.
        var item = db.Items.First(i => i.Id == itemId && i.CompanyId == companyId);
        // All of the item's quantity rows are removed, whatever amount they hold.
        db.ItemSiteQuantities.RemoveRange(db.ItemSiteQuantities.Where(q => q.ItemId == itemId));
        db.Items.Remove(item);
        // The removed entity still holds its code and name, so the audit text names what was
        // deleted.
        _audit.Append(db, companyId, userId, AuditActionTypes.ItemDeleted, nameof(Item), item.Id, $"Item deleted: {item.Code} {item.Name}");
        db.SaveChanges();
    }

    /// <summary>
    /// Code and name are trimmed and required; a blank unit becomes "EA". The code may keep its own
    /// value in another case, but not match another item of the company in any case.
    /// </summary>
    private static void ApplyItem(BrickDbContext db, Guid companyId, Item item, string code, string name, Guid categoryId, string uom, bool isConsumable, DateTimeOffset now)
    {
        // The trimmed values are what get checked and stored; for example " AB-1 " is saved as
        // "AB-1".
        code = code.Trim();
        name = name.Trim();
        if (code.Length == 0 || name.Length == 0)
            throw new InvalidOperationException("Code and name are required.");
        // Lower-casing both sides makes the check ignore case: with "ab-1" stored on another item,
        // "AB-1" is refused.
        if (db.Items.Any(i => i.CompanyId == companyId && i.Id != item.Id && i.Code.ToLower() == code.ToLower()))
            throw new InvalidOperationException("An item with this code already exists.");
        // First throws if the category is missing or belongs to another company, so the item is
        // never linked to another company's category.
        var category = db.Categories.First(c => c.Id == categoryId && c.CompanyId == companyId);
        item.Code = code;
        item.Name = name;
        item.CategoryId = category.Id;
        // Example: a unit of "  " becomes "EA", and " kg " becomes "kg".
        item.UnitOfMeasure = string.IsNullOrWhiteSpace(uom) ? "EA" : uom.Trim();
        item.IsConsumable = isConsumable;
        item.UpdatedAtUtc = now;
    }

    public void CreateCategory(Guid companyId, Guid userId, UserRole role, string name)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        // The trimmed name that passed the check is the one stored, so the check and the saved
        // value agree.
        name = RequireUniqueName(db.Categories.Where(c => c.CompanyId == companyId).Select(c => c.Name), name, "category");
        var now = DateTimeOffset.UtcNow;
        // Categories created here are never system ones, so they can later be renamed and deleted.
        var category = new Category { Id = Guid.NewGuid(), CompanyId = companyId, Name = name, IsSystem = false, CreatedAtUtc = now, UpdatedAtUtc = now };
        db.Categories.Add(category);
        _audit.Append(db, companyId, userId, AuditActionTypes.CategoryCreated, nameof(Category), category.Id, $"Category created: {name}");
        db.SaveChanges();
    }

    public void RenameCategory(Guid companyId, Guid userId, UserRole role, Guid categoryId, string newName)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        var category = db.Categories.First(c => c.Id == categoryId && c.CompanyId == companyId);
        // The system check comes before the name check, so a system category is refused whatever
        // new name is given.
        if (category.IsSystem)
            throw new InvalidOperationException("System categories cannot be renamed.");
        // The category's own row is left out, so renaming "Tools" to "tools" passes.
        newName = RequireUniqueName(db.Categories.Where(c => c.CompanyId == companyId && c.Id != categoryId).Select(c => c.Name), newName, "category");
        // The old name is kept for the audit text before it is overwritten.
        var old = category.Name;
        category.Name = newName;
        category.UpdatedAtUtc = DateTimeOffset.UtcNow;
        _audit.Append(db, companyId, userId, AuditActionTypes.CategoryUpdated, nameof(Category), categoryId, $"Category renamed: {old} → {newName}");
        db.SaveChanges();
    }

    public void DeleteCategory(Guid companyId, Guid userId, UserRole role, Guid categoryId)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        var category = db.Categories.First(c => c.Id == categoryId && c.CompanyId == companyId);
        if (category.IsSystem)
            throw new InvalidOperationException("System categories cannot be deleted.");
        // Even one item in the category blocks the delete, so no item is left pointing at a
        // removed category.
        if (db.Items.Any(i => i.CategoryId == categoryId))
            throw new InvalidOperationException($"Category \"{category.Name}\" still has items; move or delete them first.");
        db.Categories.Remove(category);
        _audit.Append(db, companyId, userId, AuditActionTypes.CategoryDeleted, nameof(Category), categoryId, $"Category deleted: {category.Name}");
        db.SaveChanges();
    }

    public void CreateSite(Guid companyId, Guid userId, UserRole role, string name)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        // Site names follow the same trim and case-insensitive uniqueness rule as category names.
        name = RequireUniqueName(db.Sites.Where(s => s.CompanyId == companyId).Select(s => s.Name), name, "site");
        var now = DateTimeOffset.UtcNow;
        // Sites have no system flag, so any site can be renamed or, under the stock rules below,
        // deleted.
        var site = new Site { Id = Guid.NewGuid(), CompanyId = companyId, Name = name, CreatedAtUtc = now, UpdatedAtUtc = now };
        db.Sites.Add(site);
        _audit.Append(db, companyId, userId, AuditActionTypes.SiteCreated, nameof(Site), site.Id, $"Site created: {name}");
        db.SaveChanges();
    }

    public void RenameSite(Guid companyId, Guid userId, UserRole role, Guid siteId, string newName)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        var site = db.Sites.First(s => s.Id == siteId && s.CompanyId == companyId);
        // The site's own row is left out, so a change of case alone passes.
        newName = RequireUniqueName(db.Sites.Where(s => s.CompanyId == companyId && s.Id != siteId).Select(s => s.Name), newName, "site");
        var old = site.Name;
        site.Name = newName;
        site.UpdatedAtUtc = DateTimeOffset.UtcNow;
        _audit.Append(db, companyId, userId, AuditActionTypes.SiteUpdated, nameof(Site), siteId, $"Site renamed: {old} → {newName}");
        db.SaveChanges();
    }

    /// <summary>
    /// Refused while any item has a non-zero quantity there or a movement names it; its zero
    /// quantity rows go with it.
    /// </summary>
    public void DeleteSite(Guid companyId, Guid userId, UserRole role, Guid siteId)
    {
        using var db = Open(companyId, userId, Permissions.CanManageCompanySettings(role));
        var site = db.Sites.First(s => s.Id == siteId && s.CompanyId == companyId);
        // Only non-zero quantities block: a site whose quantity rows all hold 0 passes here and
        // loses those rows below.
        if (db.ItemSiteQuantities.Any(q => q.SiteId == siteId && q.Quantity != 0m))
            throw new InvalidOperationException($"Site \"{site.Name}\" still holds stock; move or clear it first.");
        // A site named as the source or the destination of any movement cannot be deleted.
        if (db.StockMovements.Any(m => m.FromSiteId == siteId || m.ToSiteId == siteId))
            throw new InvalidOperationException($"Site \"{site.Name}\" has stock movements and cannot be deleted.");
        // By this point every quantity row left for the site holds zero.
        db.ItemSiteQuantities.RemoveRange(db.ItemSiteQuantities.Where(q => q.SiteId == siteId));
        db.Sites.Remove(site);
        _audit.Append(db, companyId, userId, AuditActionTypes.SiteDeleted, nameof(Site), siteId, $"Site deleted: {site.Name}");
        db.SaveChanges();
    }

    /// <summary>Returns the trimmed name, refusing a blank one or one already among <paramref name="others"/> ignoring case.</summary>
    private static string RequireUniqueName(IQueryable<string> others, string name, string kind)
    {
        // Trimming comes first, so "  Tools " is checked and returned as "Tools", and a name of
        // spaces only becomes empty and is refused.
        name = name.Trim();
        if (name.Length == 0)
            throw new InvalidOperationException($"A {kind} name is required.");
        // Lower-casing both sides in the query makes "TOOLS" collide with a stored "Tools".
        if (others.Any(n => n.ToLower() == name.ToLower()))
            throw new InvalidOperationException($"A {kind} with this name already exists.");
        return name;
    }

    /// <summary>Checks the role's right first, then opens a context and checks the user belongs to the company.</summary>
    private BrickDbContext Open(Guid companyId, Guid userId, bool allowed)
    {
        // The permission flag is checked before any context is created, so a refused call opens
        // nothing.
        if (!allowed)
            throw new InvalidOperationException("Not allowed.");
        var db = _factory.CreateDbContext();
        // Membership is looked up in the database on every call, not inferred from the role.
        if (!db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId))
        {
            // On this path the caller never receives the context, so it is disposed here.
            db.Dispose();
            throw new InvalidOperationException("No membership for company.");
        }
        return db;
    }

    /// <summary>
    /// Detached snapshots returned by the list methods; changes go through the service's methods,
    /// not through these records.
    /// </summary>
    public sealed record CategoryRow(Guid Id, string Name, bool IsSystem);

    /// <summary>
    /// Uom carries the item's UnitOfMeasure, which is "EA" when it was saved blank.
    /// </summary>
    public sealed record CatalogItemRow(
        Guid Id,
        string Code,
        string Name,
        Guid CategoryId,
        string CategoryName,
        string Uom,
        bool IsConsumable);
}
