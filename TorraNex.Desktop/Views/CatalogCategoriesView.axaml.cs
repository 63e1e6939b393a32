/*
 * Avalonia user control that loads its markup, then attaches layout persistence to its categories
 * grid.
 */
using Avalonia.Controls;
using TorraNex.Desktop.Infrastructure;

namespace TorraNex.Desktop.Views;

public partial class CatalogCategoriesView : UserControl
{
    public CatalogCategoriesView()
    {
        InitializeComponent();
        // Comes after InitializeComponent, which creates the named grid from the markup.
        DataGridLayoutPersistence.AttachByName(this, "CategoriesGrid", "catalog-categories-v2");
    }
}
