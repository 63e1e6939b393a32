using TorraNex.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

/// <summary>Runs EF Core migrations against the user database, installs audit triggers and enables SQLite pragmas.</summary>
public sealed class DatabaseInitializer
{
    private readonly IDbContextFactory<BrickDbContext> _factory;

    public DatabaseInitializer(IDbContextFactory<BrickDbContext> factory) => _factory = factory;

    public void MigrateAndConfigure()
    {
        // The data directory must exist before the context opens the SQLite file.
        AppPaths.EnsureDataDirectory();
        using var db = _factory.CreateDbContext();
        db.Database.Migrate();
        // Triggers are installed after migrating so that the tables they attach to already exist.
        AuditTriggerInstaller.EnsureInstalled(db.Database);
        db.ConfigureSqlitePragmas();
    }
}
