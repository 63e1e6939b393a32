/*
 * Tests the inventory page and service on one company with one item and two sites, Main and Depot.
 * The page shows one row per item and site. Each test writes through row properties, commands or
 * the service, then checks stored quantities, stock movements and audit events in a fresh database
 * context. Covered are typed quantities and their rollback, transfers with and without negative
 * stock, discards with reasons, row filtering, and site management from the sites dialog.
 */
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using TorraNex.Core.Enums;
using TorraNex.Data;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Tests;

public sealed class InventoryTests : IDisposable
{
    private readonly TestApp _app = new();
    private readonly SessionState _s;
    private readonly Guid _cid;
    private readonly InventoryAppService _inventory;

    /// <summary>A new company (site "Main", category "General") with the item HAM-1 and a second site "Depot".</summary>
    public InventoryTests()
    {
        _s = _app.SignUp("owner@example.com");
        _cid = _s.GetRequiredCompanyId();
        _inventory = _app.Get<InventoryAppService>();
        var catalog = _app.Get<CatalogAppService>();
        // Single holds because a new company has exactly one category.
        Guid general = catalog.ListCategories(_cid, _s.UserId, _s.ActiveRole).Single().Id;
        catalog.CreateItem(_cid, _s.UserId, _s.ActiveRole, "HAM-1", "Hammer", general, "EA", false);
        catalog.CreateSite(_cid, _s.UserId, _s.ActiveRole, "Depot");
    }

    public void Dispose() => _app.Dispose();

    private InventoryViewModel OpenPage()
    {
        var vm = _app.Get<InventoryViewModel>();
        vm.Refresh();
        // The new item has no stock, so without this the page would list no rows, as the last
        // filter assertions show.
        vm.ShowEmptyRows = true;
        return vm;
    }

    private static InventoryGridRow Row(InventoryViewModel vm, string site) => vm.Rows.Single(r => r.SiteName == site);

    /// <summary>
    /// Each call opens a new context, so it reads what the services saved; callers dispose it.
    /// </summary>
    private BrickDbContext Db() => _app.Get<IDbContextFactory<BrickDbContext>>().CreateDbContext();

    [Fact]
    public void Quantity_typed_in_a_row_is_stored_and_audited_and_a_refused_one_is_put_back()
    {
        var vm = OpenPage();
        // Setting the row's Quantity alone stores the value; no save command runs.
        Row(vm, "Main").Quantity = 10m;

        using (var db = Db())
        {
            Assert.Equal(10m, db.ItemSiteQuantities.Single().Quantity);
            Assert.Contains(db.AuditEvents, e => e.ActionType == "InventoryQuantityChanged");
        }

        // The company does not allow negative stock by default, so -1 is refused, yet the row
        // still shows it right after the write.
        Row(vm, "Main").Quantity = -1m;
        Assert.Equal("Negative stock is not allowed for this company.", vm.StatusMessage);
        Assert.Equal(-1m, Row(vm, "Main").Quantity);
        // The refused value is put back once the cell's binding write has finished.
        Dispatcher.CurrentDispatcher.RunJobs();
        Assert.Equal(10m, Row(vm, "Main").Quantity);
    }

    [Fact]
    public void Transfer_moves_stock_and_refuses_more_than_the_source_holds_until_negative_stock_is_allowed()
    {
        var vm = OpenPage();
        Row(vm, "Main").Quantity = 10m;

        // Opens the transfer dialog from the Main row; with only two sites the target is expected
        // to be Depot.
        void Transfer(decimal quantity)
        {
            vm.TransferItemCommand.Execute(Row(vm, "Main"));
            Assert.Equal("Depot", vm.TransferToName);
            vm.TransferQuantity = quantity;
            vm.ConfirmTransferCommand.Execute(null);
        }

        Transfer(4m);
        Assert.Equal((6m, 4m), (Row(vm, "Main").Quantity, Row(vm, "Depot").Quantity));

        // 100 exceeds the 6 left at Main, so the dialog stays open and shows the refusal.
        Transfer(100m);
        Assert.True(vm.IsTransferOpen);
        Assert.Equal("Insufficient quantity at source site.", vm.TransferDescription);

        _inventory.SetAllowNegativeStock(_cid, _s.UserId, _s.ActiveRole, true);
        // With negative stock allowed the same transfer goes through: Main drops from 6 to -94 and
        // Depot rises from 4 to 104. Only the two accepted transfers leave movements.
        Transfer(100m);
        Assert.False(vm.IsTransferOpen);
        Assert.Equal((-94m, 104m), (Row(vm, "Main").Quantity, Row(vm, "Depot").Quantity));
        using var db = Db();
        Assert.Equal(2, db.StockMovements.Count(m => m.MovementType == StockMovementType.Transfer));
    }

    [Fact]
    public void Discard_needs_a_reason_and_records_a_movement()
    {
        var vm = OpenPage();
        InventoryGridRow main = Row(vm, "Main");
        main.Quantity = 5m;

        // A reason made only of spaces counts as missing.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            _inventory.DiscardAtSite(_cid, _s.UserId, _s.ActiveRole, main.ItemId, main.SiteId, 2m, "  "));
        Assert.Equal("Discard reason is required.", ex.Message);

        // The reason is stored trimmed, and 5 less the discarded 2 leaves 3.
        _inventory.DiscardAtSite(_cid, _s.UserId, _s.ActiveRole, main.ItemId, main.SiteId, 2m, " Broken ");
        using var db = Db();
        Assert.Equal(3m, db.ItemSiteQuantities.Single().Quantity);
        Assert.Equal("Broken", db.StockMovements.Single(m => m.MovementType == StockMovementType.Discard).Reason);
    }

    [Fact]
    public void Site_filter_search_and_show_empty_narrow_the_rows()
    {
        var catalog = _app.Get<CatalogAppService>();
        catalog.CreateItem(_cid, _s.UserId, _s.ActiveRole, "SAW-1", "Saw", catalog.ListCategories(_cid, _s.UserId, _s.ActiveRole)[0].Id, "EA", false);
        var vm = OpenPage();
        // Two items across two sites give four rows while empty rows are shown.
        Assert.Equal(4, vm.Rows.Count);

        vm.SelectedSite = vm.FilteredSites.Single(o => o.Display == "Depot");
        Assert.All(vm.Rows, r => Assert.Equal("Depot", r.SiteName));
        // The lower-case search text still finds the item coded SAW-1 and named Saw.
        vm.SearchText = "saw";
        Assert.Equal("SAW-1", Assert.Single(vm.Rows).Code);

        // Only the Depot row of SAW-1 gets stock. Once the site filter and search are cleared and
        // empty rows hidden, it is the single row left.
        Assert.Single(vm.Rows).Quantity = 3m;
        vm.SelectedSite = vm.FilteredSites.Single(o => o.IsAllSites);
        vm.SearchText = "";
        vm.ShowEmptyRows = false;
        Assert.Equal(("SAW-1", "Depot"), (Assert.Single(vm.Rows).Code, vm.Rows[0].SiteName));
    }

    [Fact]
    public void Sites_are_added_renamed_searched_exported_and_deleted_and_a_used_name_is_refused()
    {
        var sites = _app.Get<InventoryViewModel>();
        sites.Refresh();
        sites.OpenSitesCommand.Execute(null);
        CatalogSitesViewModel vm = sites.SitesViewModel!;

        // main clashes with the existing Main, so site names compare without regard to case.
        vm.NewSiteName = "main";
        vm.AddSiteCommand.Execute(null);
        Assert.Equal("A site with this name already exists.", vm.SaveResultMessage);
        vm.NewSiteName = "Yard";
        vm.AddSiteCommand.Execute(null);
        Assert.Equal(3, vm.SiteRows.Count);

        // The new name is written into the row, then stored by the save command that follows.
        vm.SiteRows.Single(r => r.Name == "Yard").Name = "Back yard";
        vm.SaveResultsCommand.Execute(null);
        vm.SearchText = "back";
        Assert.Equal("Back yard", Assert.Single(vm.SiteRows).Name);

        vm.ExportSitesCommand.Execute(null);
        string message = vm.SaveResultMessage!;
        // The export message ends with " to " followed by the file path; the path is cut out to
        // check that the file exists and then delete it.
        string path = message[(message.IndexOf(" to ") + 4)..];
        Assert.True(File.Exists(path), message);
        File.Delete(path);

        // The search is still "back", so row 0 is the renamed site and only Depot and Main remain.
        vm.DeleteRowCommand.Execute(vm.SiteRows[0]);
        Assert.Equal(new[] { "Depot", "Main" }, _inventory.GetSitesForCompany(_cid).Select(x => x.Name));
    }
}
