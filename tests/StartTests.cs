/*
 * Checks that the database initializer leaves no pending migrations and a table for every entity
 * type in the SQLite file. It also checks that audit rows can be appended but not updated or
 * deleted.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TorraNex.Data;
using TorraNex.Desktop.Services;

namespace TorraNex.Tests;

public class StartTests
{
    [Fact]
    public void Initializer_builds_every_table_once_and_audit_rows_refuse_change()
    {
        using var app = new TestApp();
        // TestApp has already run the initializer once, so this second run works on a file that is
        // already migrated.
        app.Get<DatabaseInitializer>().MigrateAndConfigure();

        using var db = app.Get<IDbContextFactory<BrickDbContext>>().CreateDbContext();
        Assert.Empty(db.Database.GetPendingMigrations());
        var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
        Assert.All(db.Model.GetEntityTypes(), e => Assert.Contains(e.GetTableName(), tables));

        app.Get<IAuditWriter>().Append(db, null, null, "Test", "Test", null, "Kept as written.");
        db.SaveChanges();
        // Raw SQL goes around the context, so these SqliteExceptions come from the database itself
        // refusing the change.
        Assert.Throws<SqliteException>(() => db.Database.ExecuteSqlRaw("UPDATE AuditEvents SET Summary = 'changed'"));
        Assert.Throws<SqliteException>(() => db.Database.ExecuteSqlRaw("DELETE FROM AuditEvents"));
        Assert.Equal("Kept as written.", db.AuditEvents.AsNoTracking().Single().Summary);
    }
}
