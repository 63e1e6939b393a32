/*
 * Loads the view's markup, then hands its sites grid to DataGridLayoutPersistence under one key.
 */
using TorraNex.Desktop.Infrastructure;
using Avalonia.Controls;

namespace TorraNex.Desktop.Views;

public partial class CatalogSitesView : UserControl
{
    public CatalogSitesView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates the SitesGrid control this call uses.
        DataGridLayoutPersistence.Attach(SitesGrid, "catalog-sites");
    }
}
