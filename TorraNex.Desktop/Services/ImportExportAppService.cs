/*
 * Moves company catalog and stock data between the database and spreadsheet files. Export methods
 * check the caller's role, build a one-sheet ClosedXML workbook with a header row and one row per
 * record, and save it to the given path; the inventory and audit-trail exports then record an
 * audit entry in a new context. Import methods read the file through ImportExportTableIo, map
 * header names to column indexes, and apply the rows inside one database transaction, so an error
 * on any row rolls back the whole file. Each import appends its audit entry to the same context
 * and saves it together with the row changes before committing. Inventory rows and audit rows come
 * from InventoryAppService and AuditQueryAppService and are not queried here.
 */
using TorraNex.Core.Audit;
using TorraNex.Data;
using TorraNex.Core.Entities;
using TorraNex.Core.Enums;
using TorraNex.Core.Security;
using ClosedXML.Excel;
using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

public sealed class ImportExportAppService
{
    /// <summary>
    /// Each public method creates its own short-lived context from this factory and disposes it
    /// before returning.
    /// </summary>
    private readonly IDbContextFactory<BrickDbContext> _factory;
    /// <summary>
    /// Supplies the site list and the per-site item quantities used by the inventory export.
    /// </summary>
    private readonly InventoryAppService _inventory;
    /// <summary>
    /// Supplies the audit rows written by the audit-trail export.
    /// </summary>
    private readonly AuditQueryAppService _auditQuery;
    /// <summary>
    /// Stages audit entries in a context passed by the caller, so an entry is stored only when that
    /// context is saved.
    /// </summary>
    private readonly IAuditWriter _audit;

    public ImportExportAppService(
        IDbContextFactory<BrickDbContext> factory,
        InventoryAppService inventory,
        AuditQueryAppService auditQuery,
        IAuditWriter audit)
    {
        _factory = factory;
        _inventory = inventory;
        _auditQuery = auditQuery;
        _audit = audit;
    }

    /// <summary>
    /// Writes one row per item with five fixed columns followed by one quantity column per site.
    /// Those five headers are the same ones that ImportInventoryFromFile requires, so an exported
    /// file can be edited and imported again.
    /// </summary>
    public void ExportInventoryExcel(Guid companyId, Guid userId, UserRole role, string path, string? search, bool consumablesOnly = false)
    {
        if (!Permissions.CanExportInventory(role))
            throw new InvalidOperationException("Not allowed.");

        var sites = _inventory.GetSitesForCompany(companyId);
        var items = _inventory.LoadItems(companyId, userId, search, role, consumablesOnly, false);

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Inventory");
        var col = 1;
        ws.Cell(1, col++).Value = "Code";
        ws.Cell(1, col++).Value = "Name";
        ws.Cell(1, col++).Value = "Category";
        ws.Cell(1, col++).Value = "UOM";
        ws.Cell(1, col++).Value = "IsConsumable";
        // Site columns follow the order returned by GetSitesForCompany and are headed by the site
        // name, which is the key that the inventory import uses to find each site.
        foreach (var s in sites)
            ws.Cell(1, col++).Value = s.Name;

        var r = 2;
        foreach (var row in items)
        {
            col = 1;
            ws.Cell(r, col++).Value = row.Code;
            ws.Cell(r, col++).Value = row.Name;
            ws.Cell(r, col++).Value = row.CategoryName;
            ws.Cell(r, col++).Value = row.Uom;
            ws.Cell(r, col++).Value = row.IsConsumable;
            foreach (var s in sites)
            {
                // An item with no entry for a site gets 0 rather than an empty cell. For example,
                // an item stocked only at the first of two sites produces its quantity and then 0.
                var q = row.QuantitiesBySite.TryGetValue(s.Id, out var v) ? v : 0m;
                ws.Cell(r, col++).Value = q;
            }

            r++;
        }

        // The file is saved before the audit entry is written, so a failed save leaves no audit
        // entry behind.
        wb.SaveAs(path);

        // A new context is needed here because the exported data came through InventoryAppService
        // and no context was opened earlier in this method.
        using var db = _factory.CreateDbContext();
        _audit.Append(db, companyId, userId, AuditActionTypes.InventoryExportedExcel, nameof(Company), companyId,
            "Inventory exported to Excel: " + Path.GetFileName(path));
        db.SaveChanges();
    }

    /// <summary>
    /// Requires both catalog-read permission and membership in the company. Unlike the inventory
    /// export, it writes no audit entry.
    /// </summary>
    public void ExportCategoriesExcel(Guid companyId, Guid userId, UserRole role, string path)
    {
        EnsureCatalogRead(role);
        using var db = _factory.CreateDbContext();
        EnsureMembership(db, companyId, userId);
        // AsNoTracking fits this read-only query, since nothing read here is saved.
        var rows = db.Categories.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Name).ToList();

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Categories");
        ws.Cell(1, 1).Value = "Id";
        ws.Cell(1, 2).Value = "Name";
        ws.Cell(1, 3).Value = "IsSystem";
        var r = 2;
        foreach (var c in rows)
        {
            // The Id is written as text so that it can be read back by the Id column of
            // ImportCategoriesFromFile and update the same category.
            ws.Cell(r, 1).Value = c.Id.ToString();
            ws.Cell(r, 2).Value = c.Name;
            ws.Cell(r, 3).Value = c.IsSystem;
            r++;
        }

        wb.SaveAs(path);
    }

    /// <summary>
    /// Follows the same steps as the category export, with only Id and Name columns. Those columns
    /// match what ImportSitesFromFile reads.
    /// </summary>
    public void ExportSitesExcel(Guid companyId, Guid userId, UserRole role, string path)
    {
        EnsureCatalogRead(role);
        using var db = _factory.CreateDbContext();
        EnsureMembership(db, companyId, userId);
        var rows = db.Sites.AsNoTracking().Where(x => x.CompanyId == companyId).OrderBy(x => x.Name).ToList();

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Sites");
        ws.Cell(1, 1).Value = "Id";
        ws.Cell(1, 2).Value = "Name";
        var r = 2;
        foreach (var s in rows)
        {
            ws.Cell(r, 1).Value = s.Id.ToString();
            ws.Cell(r, 2).Value = s.Name;
            r++;
        }

        wb.SaveAs(path);
    }

    /// <summary>
    /// Headers match the columns that ImportItemsFromFile reads, including the optional Id, Uom and
    /// IsConsumable.
    /// </summary>
    public void ExportItemsExcel(Guid companyId, Guid userId, UserRole role, string path)
    {
        EnsureCatalogRead(role);
        using var db = _factory.CreateDbContext();
        EnsureMembership(db, companyId, userId);
        // Include loads each item's category so that its name can be written in the CategoryName
        // column below.
        var items = db.Items.AsNoTracking().Include(i => i.Category)
            .Where(i => i.CompanyId == companyId).OrderBy(i => i.Code).ToList();

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Items");
        ws.Cell(1, 1).Value = "Id";
        ws.Cell(1, 2).Value = "Code";
        ws.Cell(1, 3).Value = "Name";
        ws.Cell(1, 4).Value = "CategoryName";
        ws.Cell(1, 5).Value = "Uom";
        ws.Cell(1, 6).Value = "IsConsumable";
        var r = 2;
        foreach (var it in items)
        {
            ws.Cell(r, 1).Value = it.Id.ToString();
            ws.Cell(r, 2).Value = it.Code;
            ws.Cell(r, 3).Value = it.Name;
            ws.Cell(r, 4).Value = it.Category.Name;
            ws.Cell(r, 5).Value = it.UnitOfMeasure;
            ws.Cell(r, 6).Value = it.IsConsumable;
            r++;
        }

        wb.SaveAs(path);
    }

    /// <summary>
    /// Makes no role or membership check of its own. The user and role are passed to
    /// QueryStockAuditAll, which loads every matching row within the given range and summary
    /// filter.
    /// </summary>
    public void ExportAuditTrailExcel(Guid companyId, Guid userId, UserRole role, string path,
        DateTimeOffset fromUtc, DateTimeOffset toUtc, string? summaryContains)
    {
        var rows = _auditQuery.QueryStockAuditAll(companyId, userId, role, fromUtc, toUtc, summaryContains);

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Audit");
        // The invariant culture makes the timestamp text the same on every machine, whatever its
        // regional settings.
        var ci = CultureInfo.InvariantCulture;
        var col = 1;
        ws.Cell(1, col++).Value = "Id";
        ws.Cell(1, col++).Value = "OccurredAtUtc";
        ws.Cell(1, col++).Value = "ActorUserId";
        ws.Cell(1, col++).Value = "ActorUsername";
        ws.Cell(1, col++).Value = "ActionType";
        ws.Cell(1, col++).Value = "EntityType";
        ws.Cell(1, col++).Value = "EntityId";
        ws.Cell(1, col++).Value = "Summary";

        var r = 2;
        foreach (var a in rows)
        {
            col = 1;
            ws.Cell(r, col++).Value = a.Id.ToString();
            // The "o" round-trip format keeps full precision and the UTC offset, so the text can
            // be parsed back to the same instant.
            ws.Cell(r, col++).Value = a.OccurredAtUtc.ToString("o", ci);
            // A missing actor or entity Id becomes an empty cell instead of the text of a null
            // value.
            ws.Cell(r, col++).Value = a.ActorUserId?.ToString() ?? "";
            ws.Cell(r, col++).Value = a.ActorUsername ?? "";
            ws.Cell(r, col++).Value = a.ActionType;
            ws.Cell(r, col++).Value = a.EntityType;
            ws.Cell(r, col++).Value = a.EntityId?.ToString() ?? "";
            ws.Cell(r, col++).Value = a.Summary;
            r++;
        }

        wb.SaveAs(path);

        using var db = _factory.CreateDbContext();
        // The summary records the row count, so the audit log shows how much data left the system
        // in this export.
        _audit.Append(db, companyId, userId, AuditActionTypes.AuditTrailExportedExcel, nameof(Company), companyId,
            $"Audit trail exported to Excel: {Path.GetFileName(path)} ({rows.Count} rows)");
        db.SaveChanges();
    }

    public void ImportCategoriesFromFile(Guid companyId, Guid userId, UserRole role, string path)
    {
        EnsureCatalogWrite(role);
        // The extension check ignores case. Any file that does not end in .xlsx is read as CSV.
        var table = Path.GetExtension(path).ToLowerInvariant() == ".xlsx"
            ? ImportExportTableIo.ReadExcel(path)
            : ImportExportTableIo.ReadCsv(path);
        var map = ImportExportTableIo.HeaderIndexMap(table.Headers);
        if (!map.ContainsKey("Name"))
            throw new InvalidOperationException("The file must include a \"Name\" column.");

        using var db = _factory.CreateDbContext();
        EnsureMembership(db, companyId, userId);
        using var tx = db.Database.BeginTransaction();
        try
        {
            var now = DateTimeOffset.UtcNow;
            var lineNo = 1;
            foreach (var cells in table.Rows)
            {
                lineNo++;
                var name = ImportExportTableIo.GetCell(map, cells, "Name", lineNo);
                if (name.Length == 0)
                    throw new InvalidOperationException($"Row {lineNo}: name is required.");
                // The return value is ignored. Only a non-empty rowId that belongs to this company
                // takes the update path below.
                ImportExportTableIo.TryParseGuid(map.ContainsKey("Id") ? ImportExportTableIo.GetCell(map, cells, "Id", lineNo) : "", out var rowId);
                // hasSys is true only when an IsSystem column exists, its cell parses and the
                // value is true.
                var hasSys = ImportExportTableIo.TryParseBool(map.ContainsKey("IsSystem") ? ImportExportTableIo.GetCell(map, cells, "IsSystem", lineNo) : "", out var isSys) && isSys;

                // An Id counts as existing only if it belongs to this company. An Id owned by
                // another company falls through to the create path and is then rejected as already
                // in use by the Id check there.
                if (rowId != Guid.Empty && db.Categories.Any(c => c.Id == rowId && c.CompanyId == companyId))
                {
                    // This second query loads the tracked entity, so the changes made below are
                    // written at SaveChanges.
                    var existing = db.Categories.First(c => c.Id == rowId && c.CompanyId == companyId);
                    // A system category is accepted only when its name is exactly unchanged, with
                    // case compared too. Changing "Tools" to "tools" throws.
                    if (existing.IsSystem)
                    {
                        if (string.Equals(existing.Name, name, StringComparison.Ordinal))
                            continue;
                        throw new InvalidOperationException($"Row {lineNo}: system categories cannot be renamed.");
                    }

                    // Names are checked case-insensitively against stored rows and against tracked
                    // and pending rows. For example, new rows "Tools" and "tools" in one file fail
                    // on the second row.
                    if (db.Categories.Any(c => c.CompanyId == companyId && c.Id != rowId && c.Name.ToLower() == name.ToLower())
                        || db.Categories.Local.Any(c => c.CompanyId == companyId && c.Id != rowId && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException($"Row {lineNo}: duplicate category name.");
                    existing.Name = name;
                    existing.UpdatedAtUtc = now;
                    continue;
                }

                // The system flag is honoured only for categories that already exist. A new row
                // that asks for it is refused.
                if (hasSys)
                    throw new InvalidOperationException($"Row {lineNo}: cannot create a system category from import.");
                if (db.Categories.Any(c => c.CompanyId == companyId && c.Name.ToLower() == name.ToLower())
                    || db.Categories.Local.Any(c => c.CompanyId == companyId && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"Row {lineNo}: a category with this name already exists.");

                // A row Id that does not match this company's categories is reused for the new
                // category, so exported Ids can be carried over. A blank Id gets a fresh Guid.
                var id = rowId == Guid.Empty ? Guid.NewGuid() : rowId;
                // This check covers every company, because the query has no company filter.
                if (db.Categories.Any(c => c.Id == id))
                    throw new InvalidOperationException($"Row {lineNo}: category Id is already in use.");
                db.Categories.Add(new Category
                {
                    Id = id,
                    CompanyId = companyId,
                    Name = name,
                    IsSystem = false,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now,
                });
            }

            _audit.Append(db, companyId, userId, AuditActionTypes.CategoriesImportedFromFile, nameof(Company), companyId,
                "Categories imported: " + Path.GetFileName(path));
            // Pending adds and edits are saved only here. Until then, the duplicate checks see rows
            // added or renamed earlier in this import through the context's Local view.
            db.SaveChanges();
            // The commit comes after SaveChanges, so the audit entry and all row changes become
            // visible together or not at all.
            tx.Commit();
        }
        catch
        {
            // Any exception, including a row validation error, undoes the whole import. The
            // original exception is then rethrown to the caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Follows the same steps as the category import, but sites have no system flag, so every
    /// existing site can be renamed.
    /// </summary>
    public void ImportSitesFromFile(Guid companyId, Guid userId, UserRole role, string path)
    {
        EnsureCatalogWrite(role);
        var table = Path.GetExtension(path).ToLowerInvariant() == ".xlsx"
            ? ImportExportTableIo.ReadExcel(path)
            : ImportExportTableIo.ReadCsv(path);
        var map = ImportExportTableIo.HeaderIndexMap(table.Headers);
        if (!map.ContainsKey("Name"))
            throw new InvalidOperationException("The file must include a \"Name\" column.");

        using var db = _factory.CreateDbContext();
        EnsureMembership(db, companyId, userId);
        using var tx = db.Database.BeginTransaction();
        try
        {
            var now = DateTimeOffset.UtcNow;
            var lineNo = 1;
            foreach (var cells in table.Rows)
            {
                lineNo++;
                var name = ImportExportTableIo.GetCell(map, cells, "Name", lineNo);
                if (name.Length == 0)
                    throw new InvalidOperationException($"Row {lineNo}: name is required.");
                ImportExportTableIo.TryParseGuid(map.ContainsKey("Id") ? ImportExportTableIo.GetCell(map, cells, "Id", lineNo) : "", out var rowId);

                if (rowId != Guid.Empty && db.Sites.Any(s => s.Id == rowId && s.CompanyId == companyId))
                {
                    var s = db.Sites.First(s2 => s2.Id == rowId && s2.CompanyId == companyId);
                    // A rename is checked against the other sites only, so importing a site under
                    // its current name does not count as a duplicate.
                    if (db.Sites.Any(x => x.CompanyId == companyId && x.Id != rowId && x.Name.ToLower() == name.ToLower())
                        || db.Sites.Local.Any(x => x.CompanyId == companyId && x.Id != rowId && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException($"Row {lineNo}: duplicate site name.");
                    s.Name = name;
                    s.UpdatedAtUtc = now;
                    continue;
                }

                if (db.Sites.Any(s2 => s2.CompanyId == companyId && s2.Name.ToLower() == name.ToLower())
                    || db.Sites.Local.Any(s2 => s2.CompanyId == companyId && string.Equals(s2.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"Row {lineNo}: a site with this name already exists.");
                // As with categories, an unmatched row Id becomes the new site's Id. The next
                // check rejects it if any company already uses that Id.
                var id = rowId == Guid.Empty ? Guid.NewGuid() : rowId;
                if (db.Sites.Any(s2 => s2.Id == id))
                    throw new InvalidOperationException($"Row {lineNo}: site Id is already in use.");
                db.Sites.Add(new Site
                {
                    Id = id,
                    CompanyId = companyId,
                    Name = name,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now,
                });
            }

            _audit.Append(db, companyId, userId, AuditActionTypes.SitesImportedFromFile, nameof(Company), companyId,
                "Sites imported: " + Path.GetFileName(path));
            db.SaveChanges();
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    public void ImportItemsFromFile(Guid companyId, Guid userId, UserRole role, string path)
    {
        EnsureCatalogWrite(role);
        var table = Path.GetExtension(path).ToLowerInvariant() == ".xlsx"
            ? ImportExportTableIo.ReadExcel(path)
            : ImportExportTableIo.ReadCsv(path);
        var map = ImportExportTableIo.HeaderIndexMap(table.Headers);
        // Code, Name and CategoryName are required. Id, Uom or UOM, and IsConsumable are optional.
        foreach (var req in new[] { "Code", "Name", "CategoryName" })
        {
            if (!map.ContainsKey(req))
                throw new InvalidOperationException("The file must include a \"" + req + "\" column.");
        }

        using var db = _factory.CreateDbContext();
        EnsureMembership(db, companyId, userId);
        using var tx = db.Database.BeginTransaction();
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Codes in one file are compared without regard to case, so "A1" and "a1" on two rows
            // are rejected before any database lookup.
            var codesInFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lineNo = 1;
            foreach (var cells in table.Rows)
            {
                lineNo++;
                var code = ImportExportTableIo.GetCell(map, cells, "Code", lineNo);
                var name = ImportExportTableIo.GetCell(map, cells, "Name", lineNo);
                var catName = ImportExportTableIo.GetCell(map, cells, "CategoryName", lineNo);
                // The Uom header is looked up first, then UOM. If neither exists the unit defaults
                // to "EA", and a blank cell also becomes "EA" further down.
                var uomRaw = map.ContainsKey("Uom") ? ImportExportTableIo.GetCell(map, cells, "Uom", lineNo) : (map.ContainsKey("UOM") ? ImportExportTableIo.GetCell(map, cells, "UOM", lineNo) : "EA");
                // A missing IsConsumable column, or a value that does not parse, leaves the item
                // not consumable.
                if (!ImportExportTableIo.TryParseBool(map.ContainsKey("IsConsumable") ? ImportExportTableIo.GetCell(map, cells, "IsConsumable", lineNo) : "false", out var isCons)) isCons = false;

                if (code.Length == 0 || name.Length == 0)
                    throw new InvalidOperationException($"Row {lineNo}: code and name are required.");
                if (catName.Length == 0)
                    throw new InvalidOperationException($"Row {lineNo}: category name is required.");
                if (!codesInFile.Add(code))
                    throw new InvalidOperationException($"Row {lineNo}: duplicate code in file.");

                // The category must already exist for this company and is matched by name without
                // regard to case. Item import never creates categories, so categories must be
                // imported first.
                var cat = db.Categories.FirstOrDefault(c => c.CompanyId == companyId && c.Name.ToLower() == catName.ToLower());
                if (cat == null)
                    throw new InvalidOperationException($"Row {lineNo}: unknown category \"{catName}\".");

                ImportExportTableIo.TryParseGuid(map.ContainsKey("Id") ? ImportExportTableIo.GetCell(map, cells, "Id", lineNo) : "", out var rowId);
                // Rows whose Id matches one of this company's items update that item, code
                // included.
                if (rowId != Guid.Empty && db.Items.Any(i => i.Id == rowId && i.CompanyId == companyId))
                {
                    var it = db.Items.First(i => i.Id == rowId && i.CompanyId == companyId);
                    // Only stored items are checked here, because duplicates inside the file were
                    // already caught by codesInFile.
                    if (db.Items.Any(i => i.CompanyId == companyId && i.Id != rowId && i.Code.ToLower() == code.ToLower()))
                        throw new InvalidOperationException($"Row {lineNo}: duplicate item code.");
                    it.Code = code;
                    it.Name = name;
                    it.CategoryId = cat.Id;
                    it.UnitOfMeasure = string.IsNullOrWhiteSpace(uomRaw) ? "EA" : uomRaw.Trim();
                    it.IsConsumable = isCons;
                    it.UpdatedAtUtc = now;
                    continue;
                }

                // With no Id match, the row updates the item that already has this code. That item
                // keeps its stored Id, whatever Id the file gives.
                if (db.Items.Any(i => i.CompanyId == companyId && i.Code.ToLower() == code.ToLower()))
                {
                    var e = db.Items.First(i => i.CompanyId == companyId && i.Code.ToLower() == code.ToLower());
                    e.Name = name;
                    e.CategoryId = cat.Id;
                    e.UnitOfMeasure = string.IsNullOrWhiteSpace(uomRaw) ? "EA" : uomRaw.Trim();
                    e.IsConsumable = isCons;
                    e.UpdatedAtUtc = now;
                }
                else
                {
                    // A new item takes the row's Id when one was given. The next check rejects
                    // that Id if any company already uses it.
                    var newId = rowId == Guid.Empty ? Guid.NewGuid() : rowId;
                    if (db.Items.Any(i => i.Id == newId))
                        throw new InvalidOperationException($"Row {lineNo}: item Id is already in use.");
                    db.Items.Add(new Item
                    {
                        Id = newId,
                        CompanyId = companyId,
                        CategoryId = cat.Id,
                        Code = code,
                        Name = name,
                        UnitOfMeasure = string.IsNullOrWhiteSpace(uomRaw) ? "EA" : uomRaw.Trim(),
                        IsConsumable = isCons,
                        CreatedAtUtc = now,
                        UpdatedAtUtc = now,
                    });
                }
            }

            _audit.Append(db, companyId, userId, AuditActionTypes.ItemsImportedFromFile, nameof(Company), companyId,
                "Items imported: " + Path.GetFileName(path));
            db.SaveChanges();
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    public void ImportInventoryFromFile(Guid companyId, Guid userId, UserRole role, string path)
    {
        // Quantity import is governed by inventory-edit permission, not the catalog-write
        // permission that the other imports use.
        if (!Permissions.CanEditInventory(role))
            throw new InvalidOperationException("Not allowed.");
        var table = Path.GetExtension(path).ToLowerInvariant() == ".xlsx"
            ? ImportExportTableIo.ReadExcel(path)
            : ImportExportTableIo.ReadCsv(path);
        var map = ImportExportTableIo.HeaderIndexMap(table.Headers);
        // These are the fixed headers that ExportInventoryExcel writes. Only Code is read from
        // them; the rest mark columns that are not site columns.
        foreach (var req in new[] { "Code", "Name", "Category", "UOM", "IsConsumable" })
        {
            if (!map.ContainsKey(req))
                throw new InvalidOperationException("The file must include a \"" + req + "\" column.");
        }

        using var db = _factory.CreateDbContext();
        EnsureMembership(db, companyId, userId);
        // The company is loaded for its AllowNegativeStock setting, which is checked against every
        // imported quantity.
        var comp = db.Companies.First(c => c.Id == companyId);
        // Site names are matched exactly, case included. ToDictionary throws if two sites of the
        // company share a name.
        var siteIds = db.Sites
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .ToDictionary(s => s.Name, s => s.Id, StringComparer.Ordinal);
        // Every other header that is not blank is taken as a site column. Its position is kept so
        // that cells can be read by index.
        var siteCols = table.Headers
            .Select((h, i) => (h, i))
            .Where(x => !string.Equals(x.h, "Code", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(x.h, "Name", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(x.h, "Category", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(x.h, "UOM", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(x.h, "Uom", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(x.h, "IsConsumable", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(x.h))
            .ToList();

        // All site headers are validated before the transaction starts, so one misspelled column
        // fails the file before any row is applied.
        foreach (var col in siteCols)
        {
            var name = col.h.Trim();
            if (!siteIds.ContainsKey(name))
                throw new InvalidOperationException($"Unknown site column \"{name}\" (no site with that name).");
        }

        using var tx = db.Database.BeginTransaction();
        try
        {
            var now = DateTimeOffset.UtcNow;
            var lineNo = 1;
            foreach (var cells in table.Rows)
            {
                lineNo++;
                var code = ImportExportTableIo.GetCell(map, cells, "Code", lineNo);
                // Rows with a blank code are skipped instead of being rejected.
                if (code.Length == 0)
                    continue;
                // Items are matched by code without regard to case. Item import is the only path
                // here that creates items, so every code must already exist.
                var item = db.Items.FirstOrDefault(i => i.CompanyId == companyId && i.Code.ToLower() == code.ToLower());
                if (item == null)
                    throw new InvalidOperationException($"Row {lineNo}: unknown item code \"{code}\".");

                foreach (var col in siteCols)
                {
                    var siteName = col.h.Trim();
                    if (!siteIds.TryGetValue(siteName, out var siteId))
                        throw new InvalidOperationException($"Row {lineNo}: unknown site \"{siteName}\".");
                    var idx = col.i;
                    // A row that is shorter than the header leaves the quantities of its missing
                    // site columns unchanged.
                    if (idx >= cells.Length)
                        continue;
                    var val = ImportExportTableIo.ParseDecimalInvariant(cells[idx]?.Trim() ?? "", lineNo, siteName);
                    // When the company forbids negative stock, any negative cell fails the whole
                    // import.
                    if (!comp.AllowNegativeStock && val < 0)
                        throw new InvalidOperationException($"Row {lineNo}: negative quantity is not allowed for this company.");
                    // Find looks at the quantities added earlier in this same import before the
                    // stored ones, so a code listed twice updates one row and the last row wins.
                    var q = db.ItemSiteQuantities.Find(item.Id, siteId);
                    // With no existing record for this item and site, a new one is added.
                    // Otherwise the stored quantity is replaced, not added to.
                    if (q == null)
                        db.ItemSiteQuantities.Add(new ItemSiteQuantity { ItemId = item.Id, SiteId = siteId, Quantity = val, UpdatedAtUtc = now });
                    else
                    {
                        q.Quantity = val;
                        q.UpdatedAtUtc = now;
                    }
                }
            }

            _audit.Append(db, companyId, userId, AuditActionTypes.InventoryImportedFromFile, nameof(Company), companyId,
                "Inventory quantities imported: " + Path.GetFileName(path));
            db.SaveChanges();
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Gates the catalog exports, which also check membership.
    /// </summary>
    private static void EnsureCatalogRead(UserRole role)
    {
        if (!Permissions.CanBrowseWorkspaceCatalog(role))
            throw new InvalidOperationException("Not allowed.");
    }

    /// <summary>
    /// Gates the category, site and item imports through the company-settings permission.
    /// </summary>
    private static void EnsureCatalogWrite(UserRole role)
    {
        if (!Permissions.CanManageCompanySettings(role))
            throw new InvalidOperationException("Not allowed.");
    }

    /// <summary>
    /// Rejects a user who has no membership row for the company. The catalog exports and every
    /// import call it before reading or changing data.
    /// </summary>
    private static void EnsureMembership(BrickDbContext db, Guid companyId, Guid userId)
    {
        if (!db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId))
            throw new InvalidOperationException("No membership for company.");
    }
}
