/*
 * Tests for catalog items, categories and sites, driven through the items page view model and the
 * catalog and inventory services. The constructor signs up one owner per test and keeps the
 * session and its company id. Every service call passes that id with the user and role. The
 * helpers open the items page and add an item the way the editor modal does: open, fill in,
 * optionally pick a category, then save.
 */
using Microsoft.EntityFrameworkCore;
using TorraNex.Data;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Tests;

public sealed class CatalogTests : IDisposable
{
    private readonly TestApp _app = new();
    /// <summary>
    /// Session and active company of the owner that every test acts as.
    /// </summary>
    private readonly SessionState _s;
    private readonly Guid _cid;

    public CatalogTests()
    {
        _s = _app.SignUp("owner@example.com");
        _cid = _s.GetRequiredCompanyId();
    }

    public void Dispose() => _app.Dispose();

    private CatalogItemsViewModel OpenItemsPage()
    {
        var vm = _app.Get<CatalogItemsViewModel>();
        vm.Refresh();
        return vm;
    }

    /// <summary>
    /// Without a category the editor keeps its default, which the first test shows is General.
    /// </summary>
    private static void AddItem(CatalogItemsViewModel vm, string code, string name, string? category = null)
    {
        vm.OpenAddItemModalCommand.Execute(null);
        vm.EditCode = code;
        vm.EditName = name;
        if (category != null)
            vm.EditCategory = vm.CategoryOptions.Single(c => c.Name == category);
        vm.SaveItemCommand.Execute(null);
    }

    [Fact]
    public void Item_is_added_edited_found_and_deleted_with_its_quantities()
    {
        var vm = OpenItemsPage();
        AddItem(vm, "HAM-1", "Hammer");
        // Opening the editor on the existing row makes the save update that item instead of adding
        // one.
        vm.BeginEditItemFromGrid(Assert.Single(vm.Rows));
        vm.EditName = "Claw hammer";
        vm.EditUom = "BOX";
        vm.SaveItemCommand.Execute(null);

        var stored = Assert.Single(_app.Get<CatalogAppService>().ListCatalogItems(_cid, _s.UserId, _s.ActiveRole));
        // The tuple checks all four stored fields at once.
        Assert.Equal(("HAM-1", "Claw hammer", "General", "BOX"), (stored.Code, stored.Name, stored.CategoryName, stored.Uom));
        // The search ignores case: "claw" finds "Claw hammer".
        vm.ItemSearchText = "claw";
        Assert.Single(vm.FilteredRows);

        var inventory = _app.Get<InventoryAppService>();
        // The item gets stock first, so the delete must also remove its site quantities.
        inventory.SetSiteQuantity(_cid, _s.UserId, _s.ActiveRole, stored.Id, inventory.GetSitesForCompany(_cid)[0].Id, 5m);
        vm.DeleteItemRowCommand.Execute(vm.Rows[0]);

        Assert.Empty(vm.Rows);
        using var db = _app.Get<IDbContextFactory<BrickDbContext>>().CreateDbContext();
        Assert.False(db.Items.Any() || db.ItemSiteQuantities.Any());
    }

    [Fact]
    public void Item_code_is_unique_ignoring_case_but_an_item_may_recase_its_own()
    {
        var vm = OpenItemsPage();
        AddItem(vm, "HAM-1", "Hammer");
        // A code that differs only in case is refused: the modal stays open with the message and
        // no second row appears.
        AddItem(vm, "ham-1", "Other");

        Assert.True(vm.IsItemEditorModalOpen);
        Assert.Equal("An item with this code already exists.", vm.StatusMessage);
        Assert.Single(vm.Rows);

        // Re-casing the item's own code is allowed, so the uniqueness check excludes the item
        // being edited.
        vm.BeginEditItemFromGrid(vm.Rows[0]);
        vm.EditCode = "ham-1";
        vm.SaveItemCommand.Execute(null);
        Assert.Equal("ham-1", Assert.Single(vm.Rows).Code);
    }

    [Fact]
    public void Category_is_added_renamed_into_the_item_list_and_deleted()
    {
        var items = OpenItemsPage();
        items.OpenCategoriesModalCommand.Execute(null);
        // This instance is still used after reopening, so the test relies on the page reusing one
        // categories modal.
        var cats = items.CategoriesModal!;
        cats.NewCategoryName = "Tools";
        cats.AddCommand.Execute(null);
        cats.NewCategoryName = "Spare";
        cats.AddCommand.Execute(null);
        // Cancel closes the modal, but both added categories stay stored; the later item save and
        // delete depend on that.
        cats.CancelCommand.Execute(null);
        AddItem(items, "HAM-1", "Hammer", "Tools");

        items.OpenCategoriesModalCommand.Execute(null);
        // The row is renamed in place; the primary action saves it, closes the modal, and the item
        // list picks up the new name.
        cats.FilteredItems.Single(r => r.Name == "Tools").Name = "Hand tools";
        cats.PrimaryActionCommand.Execute(null);
        Assert.False(items.IsCategoriesModalOpen);
        Assert.Equal("Hand tools", Assert.Single(items.Rows).CategoryName);

        items.OpenCategoriesModalCommand.Execute(null);
        cats.DeleteCommand.Execute(cats.FilteredItems.Single(r => r.Name == "Spare"));
        // Only the deleted category is gone.
        Assert.Equal(["General", "Hand tools"], cats.FilteredItems.Select(r => r.Name));
    }

    [Fact]
    public void Category_with_items_or_the_system_one_is_kept()
    {
        var items = OpenItemsPage();
        items.OpenCategoriesModalCommand.Execute(null);
        var cats = items.CategoriesModal!;
        cats.NewCategoryName = "Tools";
        cats.AddCommand.Execute(null);
        cats.CancelCommand.Execute(null);
        AddItem(items, "HAM-1", "Hammer", "Tools");

        items.OpenCategoriesModalCommand.Execute(null);
        cats.DeleteCommand.Execute(cats.FilteredItems.Single(r => r.Name == "Tools"));
        // A category in use is refused inside the modal with a form message, not an exception.
        Assert.Contains("still has items", cats.FormMessage);

        var general = Assert.Single(cats.FilteredItems, r => r.IsDefault);
        var catalog = _app.Get<CatalogAppService>();
        // The default category is protected in the service itself: deleting or renaming it throws.
        Assert.Throws<InvalidOperationException>(() => catalog.DeleteCategory(_cid, _s.UserId, _s.ActiveRole, general.Id));
        Assert.Throws<InvalidOperationException>(() => catalog.RenameCategory(_cid, _s.UserId, _s.ActiveRole, general.Id, "Misc"));
        Assert.Equal(["General", "Tools"], catalog.ListCategories(_cid, _s.UserId, _s.ActiveRole).Select(c => c.Name));
    }

    [Fact]
    public void Site_name_is_unique_and_a_site_with_stock_or_movements_is_kept()
    {
        var catalog = _app.Get<CatalogAppService>();
        var inventory = _app.Get<InventoryAppService>();
        catalog.CreateSite(_cid, _s.UserId, _s.ActiveRole, "Depot");
        catalog.CreateSite(_cid, _s.UserId, _s.ActiveRole, "Spare");
        // Surrounding spaces and a different case still count as a duplicate, so names are trimmed
        // and compared ignoring case.
        var dup = Assert.Throws<InvalidOperationException>(() => catalog.CreateSite(_cid, _s.UserId, _s.ActiveRole, " depot "));
        Assert.Contains("already exists", dup.Message);
        var sites = inventory.GetSitesForCompany(_cid).ToDictionary(x => x.Name, x => x.Id);
        // Renaming another site to the default "Main" in capitals is refused by the same rule.
        Assert.Throws<InvalidOperationException>(() => catalog.RenameSite(_cid, _s.UserId, _s.ActiveRole, sites["Spare"], "MAIN"));

        var general = catalog.ListCategories(_cid, _s.UserId, _s.ActiveRole)[0].Id;
        catalog.CreateItem(_cid, _s.UserId, _s.ActiveRole, "B-1", "Bolt", general, "EA", false);
        var item = catalog.ListCatalogItems(_cid, _s.UserId, _s.ActiveRole)[0].Id;
        inventory.SetSiteQuantity(_cid, _s.UserId, _s.ActiveRole, item, sites["Main"], 3m);
        // All 3 move, leaving Main at 0 and Depot holding 3.
        inventory.TransferBetweenSites(_cid, _s.UserId, _s.ActiveRole, item, sites["Main"], sites["Depot"], 3m);
        var stock = Assert.Throws<InvalidOperationException>(() => catalog.DeleteSite(_cid, _s.UserId, _s.ActiveRole, sites["Depot"]));
        Assert.Contains("still holds stock", stock.Message);
        // Emptying Depot is not enough, because the recorded transfer still blocks its deletion.
        inventory.SetSiteQuantity(_cid, _s.UserId, _s.ActiveRole, item, sites["Depot"], 0m);
        var moved = Assert.Throws<InvalidOperationException>(() => catalog.DeleteSite(_cid, _s.UserId, _s.ActiveRole, sites["Depot"]));
        Assert.Contains("movements", moved.Message);

        // A zero set on a site that never held stock leaves nothing that blocks deletion.
        inventory.SetSiteQuantity(_cid, _s.UserId, _s.ActiveRole, item, sites["Spare"], 0m);
        catalog.DeleteSite(_cid, _s.UserId, _s.ActiveRole, sites["Spare"]);
        Assert.Equal(["Depot", "Main"], inventory.GetSitesForCompany(_cid).Select(x => x.Name));
    }
}
