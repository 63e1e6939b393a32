/*
 * Tests for the audit trail page. Stock changes made through the services must show up as events,
 * newest first, that can be filtered by text and date, while an Operator is refused. Each test
 * uses its own TestApp, disposed afterwards.
 */
using TorraNex.Core.Enums;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Tests;

public sealed class AuditTrailTests : IDisposable
{
    private readonly TestApp _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public void Stock_events_are_listed_newest_first_and_filtered_by_text_and_dates()
    {
        var s = _app.SignUp("owner@example.com");
        var cid = s.ActiveCompanyId!.Value;
        var catalog = _app.Get<CatalogAppService>();
        // A second site lets a transfer be recorded from the default Main site.
        catalog.CreateSite(cid, s.UserId, s.ActiveRole, "Depot");
        catalog.CreateItem(cid, s.UserId, s.ActiveRole, "BOLT-1", "Bolt", catalog.ListCategories(cid, s.UserId, s.ActiveRole).First().Id, "EA", false);
        var inv = _app.Get<InventoryAppService>();
        var sites = inv.GetSitesForCompany(cid);
        var item = inv.LoadItems(cid, s.UserId, null, s.ActiveRole).Single().ItemId;
        var main = sites.Single(x => x.Name == "Main").Id;
        // Two audited actions: setting the quantity to 5, then transferring 2 to Depot.
        inv.SetSiteQuantity(cid, s.UserId, s.ActiveRole, item, main, 5m);
        inv.TransferBetweenSites(cid, s.UserId, s.ActiveRole, item, main, sites.Single(x => x.Name == "Depot").Id, 2m);

        var vm = _app.Get<AuditTrailViewModel>();
        vm.Refresh();
        Assert.Null(vm.ErrorMessage);
        // The transfer is listed first because newer entries come first.
        Assert.Equal(["InventoryTransferred", "InventoryQuantityChanged"], vm.Entries.Select(e => e.Action));
        Assert.All(vm.Entries, e => Assert.Equal("owner@example.com", e.ActorUser));
        Assert.Equal("2 events", vm.StatusText);

        // The text filter takes effect only when ApplyFilter runs.
        vm.SearchText = "Transfer";
        vm.ApplyFilterCommand.Execute(null);
        Assert.Equal("Transfer 2 from Main to Depot", Assert.Single(vm.Entries).Summary);

        vm.SearchText = "";
        // A date window lying wholly in the future must match no events.
        vm.FromDate = DateTimeOffset.Now.AddDays(1);
        vm.ToDate = DateTimeOffset.Now.AddDays(2);
        vm.ApplyFilterCommand.Execute(null);
        Assert.Empty(vm.Entries);
    }

    [Fact]
    public void An_operator_is_refused()
    {
        var owner = _app.SignUp("owner@example.com");
        var cid = owner.ActiveCompanyId!.Value;
        var op = _app.SignUp("operator@example.com", company: null);
        // The Operator joins the owner's company and the session is switched to it, so the page
        // runs with that role.
        _app.Get<UserAdminAppService>().AddRegisteredMember(cid, owner.UserId, owner.ActiveRole, op.UserId, UserRole.Operator);
        _app.Get<AuthAppService>().ReloadSessionCompanies(op, cid);

        var vm = _app.Get<AuditTrailViewModel>();
        vm.Refresh();

        Assert.Equal("Not allowed.", vm.ErrorMessage);
        Assert.Empty(vm.Entries);
    }
}
