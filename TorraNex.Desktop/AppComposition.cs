using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorraNex.Data;
using TorraNex.Desktop.Services;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Desktop;

/// <summary>The program's services and view-models; the program points it at <see cref="AppPaths.DatabasePath"/>, the tests at a temporary file.</summary>
public static class AppComposition
{
    public static ServiceProvider Build(string databasePath)
    {
        var services = new ServiceCollection();
        // A factory rather than one context: CatalogAppService, for one, opens and disposes a
        // context per call, so a singleton never holds a context across operations.
        services.AddDbContextFactory<BrickDbContext>(o => o.UseSqlite($"Data Source={databasePath}"));
        services.AddSingleton<IAuditWriter, AuditWriter>();
        services.AddSingleton<DatabaseInitializer>();
        services.AddSingleton<PreferencesService>();
        services.AddSingleton<UiCultureService>();
        services.AddSingleton<ISessionManager, SessionManager>();
        services.AddSingleton<WorkspaceShellBridge>();
        services.AddSingleton<AuthAppService>();
        services.AddSingleton<LegalAppService>();
        services.AddSingleton<CompanyWorkspaceAppService>();
        services.AddSingleton<InventoryAppService>();
        services.AddSingleton<CatalogAppService>();
        services.AddSingleton<ImportExportAppService>();
        services.AddSingleton<AuditQueryAppService>();
        services.AddSingleton<UserAdminAppService>();

        // RootViewModel is shared for the provider's lifetime; the other view-models are created
        // anew each time they are resolved.
        services.AddSingleton<RootViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<CreateCompanyViewModel>();
        services.AddTransient<LegalAcceptanceViewModel>();
        services.AddTransient<MainShellViewModel>();
        services.AddTransient<InventoryViewModel>();
        services.AddTransient<CatalogSitesViewModel>();
        services.AddTransient<CatalogItemsViewModel>();
        services.AddTransient<CatalogCategoriesViewModel>();
        services.AddTransient<ImportExportViewModel>();
        services.AddTransient<AuditTrailViewModel>();
        services.AddTransient<UsersViewModel>();
        services.AddTransient<AccountViewModel>();
        // The caller owns the provider; disposing it also disposes the disposable singletons it
        // created.
        return services.BuildServiceProvider();
    }
}
