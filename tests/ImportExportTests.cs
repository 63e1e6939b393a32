/*
 * Drives the import and export view model end to end against a real migrated database. Each test
 * seeds one owner with two sites and one stocked item, then runs the view model's file commands on
 * files written to a per-test temporary folder. Stored quantities are read back through the
 * inventory service. The tests show that an exported workbook round-trips and that one bad column
 * or row refuses the whole file. They also cover duplicate rows, quoted CSV fields,
 * culture-specific numbers, and which events an audit report holds for a date range.
 */
using System.Globalization;
using ClosedXML.Excel;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Tests;

public sealed class ImportExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own app and
    /// database file, and Dispose runs after each one.
    /// </summary>
    private readonly TestApp _app = new();
    /// <summary>
    /// Holds every file a test writes; Dispose deletes it recursively, so no file needs its own
    /// cleanup.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("torranex-io-").FullName;
    /// <summary>
    /// Assigned by Seed; SetQty and Quantities dereference it, so they may only be called after
    /// Seed has run.
    /// </summary>
    private SessionState _s = null!;
    /// <summary>
    /// Ids of the seeded item and its two sites, all filled in by Seed.
    /// </summary>
    private Guid _item, _main, _depot;

    public void Dispose()
    {
        _app.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>Owner of "Acme" with sites Main and Depot and item BOLT-1 holding 5 at Main and 2.5 at Depot.</summary>
    private ImportExportViewModel Seed()
    {
        _s = _app.SignUp("owner@example.com");
        // SignUp creates the company, and the lookups below show it comes with a site named Main
        // and at least one category.
        var cid = _s.ActiveCompanyId!.Value;
        var catalog = _app.Get<CatalogAppService>();
        catalog.CreateSite(cid, _s.UserId, _s.ActiveRole, "Depot");
        // The item is put into whichever category is listed first.
        var cat = catalog.ListCategories(cid, _s.UserId, _s.ActiveRole).First();
        catalog.CreateItem(cid, _s.UserId, _s.ActiveRole, "BOLT-1", "Bolt", cat.Id, "EA", false);
        var inv = _app.Get<InventoryAppService>();
        var sites = inv.GetSitesForCompany(cid);
        _main = sites.Single(x => x.Name == "Main").Id;
        _depot = sites.Single(x => x.Name == "Depot").Id;
        // Single holds because the company has exactly one item at this point.
        _item = inv.LoadItems(cid, _s.UserId, null, _s.ActiveRole).Single().ItemId;
        SetQty(_main, 5m);
        SetQty(_depot, 2.5m);
        var vm = _app.Get<ImportExportViewModel>();
        // The refresh comes after the stock is set, so the view model starts from the seeded
        // quantities.
        vm.Refresh();
        return vm;
    }

    private void SetQty(Guid site, decimal qty) =>
        _app.Get<InventoryAppService>().SetSiteQuantity(_s.ActiveCompanyId!.Value, _s.UserId, _s.ActiveRole, _item, site, qty);

    /// <summary>
    /// Reads back the per-site quantities of the item with code BOLT-1 through the same service the
    /// imports write through. Single fails the test if the filter matches no item or several.
    /// </summary>
    private IReadOnlyDictionary<Guid, decimal> Quantities() =>
        _app.Get<InventoryAppService>().LoadItems(_s.ActiveCompanyId!.Value, _s.UserId, "BOLT-1", _s.ActiveRole).Single().QuantitiesBySite;

    /// <summary>
    /// Writes the text unchanged into the temporary folder and returns the full path, ready for
    /// FilePath.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Exported_inventory_workbook_imports_back_to_the_same_quantities()
    {
        var vm = Seed();
        vm.FilePath = Path.Combine(_dir, "inventory.xlsx");
        vm.ExportFileCommand.Execute(null);
        // Both sites are changed after the export. The import must restore 5 and 2.5, which proves
        // the values came from the file and not the database.
        SetQty(_main, 0m);
        SetQty(_depot, 7m);

        vm.ImportFileCommand.Execute(null);

        Assert.Equal($"Imported from {vm.FilePath}.", vm.StatusMessage);
        Assert.Equal(5m, Quantities()[_main]);
        Assert.Equal(2.5m, Quantities()[_depot]);
    }

    [Fact]
    public void Import_with_an_unknown_site_column_or_item_code_is_refused_whole()
    {
        var vm = Seed();
        // The Main column is valid but Nowhere names no site, so the whole file is expected to be
        // refused with that column named.
        vm.FilePath = Write("bad-site.csv", "Code,Name,Category,UOM,IsConsumable,Main,Nowhere\nBOLT-1,Bolt,General,EA,false,9,1\n");
        vm.ImportFileCommand.Execute(null);
        Assert.Equal("Unknown site column \"Nowhere\" (no site with that name).", vm.StatusMessage);

        // Row 2 is valid, row 3 is not: row 2 must be rolled back with it.
        vm.FilePath = Write("bad-code.csv", "Code,Name,Category,UOM,IsConsumable,Main\r\nBOLT-1,Bolt,General,EA,false,9\r\nNOPE,X,General,EA,false,3\r\n");
        // This file uses CRLF line endings while the other files use LF. The error still counts
        // the header as row 1.
        vm.ImportFileCommand.Execute(null);
        Assert.Equal("Row 3: unknown item code \"NOPE\".", vm.StatusMessage);

        // Neither refused file changed stock: either file would have set Main to 9, yet both sites
        // keep their seeded 5 and 2.5.
        Assert.Equal(5m, Quantities()[_main]);
        Assert.Equal(2.5m, Quantities()[_depot]);
    }

    [Fact]
    public void An_item_listed_twice_takes_its_last_row_and_a_new_name_listed_twice_is_refused()
    {
        var vm = Seed();
        var cid = _s.ActiveCompanyId!.Value;
        var catalog = _app.Get<CatalogAppService>();
        catalog.CreateSite(cid, _s.UserId, _s.ActiveRole, "Annex");
        // The two rows differ only in the case of the code, so both match the same item; the later
        // row's 4 is expected to win over 3.
        vm.FilePath = Write("twice.csv", "Code,Name,Category,UOM,IsConsumable,Annex\nBOLT-1,Bolt,General,EA,false,3\nbolt-1,Bolt,General,EA,false,4\n");
        vm.ImportFileCommand.Execute(null);
        Assert.Equal($"Imported from {vm.FilePath}.", vm.StatusMessage);
        var annex = _app.Get<InventoryAppService>().GetSitesForCompany(cid).Single(x => x.Name == "Annex").Id;
        Assert.Equal(4m, Quantities()[annex]);

        // Yard and yard count as the same name, so the second row clashes with the first row of
        // the same file rather than with an existing site.
        vm.FilePath = Write("sites.csv", "Name\nYard\nyard\n");
        vm.ImportSitesCommand.Execute(null);
        Assert.Equal("Row 3: a site with this name already exists.", vm.StatusMessage);
        vm.FilePath = Write("categories.csv", "Name\nTools\nTOOLS\n");
        vm.ImportCategoriesCommand.Execute(null);
        Assert.Equal("Row 3: a category with this name already exists.", vm.StatusMessage);
        // Neither the first site row nor the first category row was kept, so the refused files
        // left no partial changes.
        Assert.DoesNotContain(_app.Get<InventoryAppService>().GetSitesForCompany(cid), x => x.Name == "Yard");
        Assert.DoesNotContain(catalog.ListCategories(cid, _s.UserId, _s.ActiveRole), c => c.Name == "Tools");
    }

    [Fact]
    public void Csv_fields_in_quotes_keep_their_commas_and_quotes()
    {
        var vm = Seed();
        // These headers differ from the inventory files (CategoryName, Uom). The expected values
        // show three parsing rules: doubled quotes inside a quoted field collapse to one and its
        // comma stays in the field, the spaces around General are trimmed, and yes reads as true.
        vm.FilePath = Write("items.csv",
            "Code,Name,CategoryName,Uom,IsConsumable\n\"BOLT-2\",\"Bolt, large \"\"M8\"\"\", General ,BOX,yes");
        vm.ImportItemsCommand.Execute(null);

        var row = _app.Get<InventoryAppService>().LoadItems(_s.ActiveCompanyId!.Value, _s.UserId, "BOLT-2", _s.ActiveRole).Single();
        Assert.Equal(("Bolt, large \"M8\"", "General", "BOX", true), (row.Name, row.CategoryName, row.Uom, row.IsConsumable));
    }

    [Fact]
    public void Quantity_cells_are_invariant_culture_numbers_and_a_bad_one_names_its_row()
    {
        var vm = Seed();
        var culture = CultureInfo.CurrentCulture;
        // German uses a comma as its decimal separator. The finally block restores the caller's
        // culture so later code on this thread is unaffected.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            vm.FilePath = Write("qty.csv", "Code,Name,Category,UOM,IsConsumable,Main\nBOLT-1,Bolt,General,EA,false,12.75\n");
            vm.ImportFileCommand.Execute(null);
            Assert.Equal(12.75m, Quantities()[_main]);

            // Read with the invariant culture, 1,5 is not a decimal. The message names data row 2
            // and the column holding the cell.
            vm.FilePath = Write("bad.csv", "Code,Name,Category,UOM,IsConsumable,Depot\nBOLT-1,Bolt,General,EA,false,\"1,5\"\n");
            vm.ImportFileCommand.Execute(null);
            Assert.Equal("Row 2: \"1,5\" is not a number (column \"Depot\").", vm.StatusMessage);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Audit_export_holds_the_stock_events_of_the_range()
    {
        var vm = Seed();
        // This transfer of 1 from Main to Depot comes after the two seeded quantity changes.
        _app.Get<InventoryAppService>().TransferBetweenSites(_s.ActiveCompanyId!.Value, _s.UserId, _s.ActiveRole, _item, _main, _depot, 1m);
        vm.ReportPath = Path.Combine(_dir, "audit.xlsx");
        // Both ends of the range are today. The expected list puts the transfer before the two
        // earlier quantity changes, so the report runs from newest to oldest.
        vm.FromDate = vm.ToDate = DateTimeOffset.Now;
        vm.ExportReportCommand.Execute(null);

        using (var wb = new XLWorkbook(vm.ReportPath))
        {
            // Column 5 of the Audit sheet holds the action type; Skip(1) drops the header row.
            var actions = wb.Worksheet("Audit").Column(5).CellsUsed().Skip(1).Select(c => c.GetString()).ToList();
            Assert.Equal(["InventoryTransferred", "InventoryQuantityChanged", "InventoryQuantityChanged"], actions);
        }

        vm.FromDate = vm.ToDate = DateTimeOffset.Now.AddDays(-2);
        vm.ExportReportCommand.Execute(null);
        using var past = new XLWorkbook(vm.ReportPath);
        // A range two days back holds none of these events, so only the header in row 1 is left.
        Assert.Equal(1, past.Worksheet("Audit").LastRowUsed()!.RowNumber());
    }
}
