/*
 * Reads and writes string key/value preferences, and each call uses its own short-lived context.
 */
using TorraNex.Core.Entities;
using TorraNex.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Desktop.Services;

public sealed class PreferencesService
{
    private readonly IDbContextFactory<BrickDbContext> _factory;

    public PreferencesService(IDbContextFactory<BrickDbContext> factory) => _factory = factory;

    public string? Get(string key)
    {
        using var db = _factory.CreateDbContext();
        // Returns null when the key has no row. The read is untracked because nothing is saved.
        return db.AppPreferences.AsNoTracking().FirstOrDefault(p => p.Key == key)?.Value;
    }

    public void Set(string key, string value)
    {
        using var db = _factory.CreateDbContext();
        // Upsert: adds a row for a new key or overwrites the value of an existing one.
        var row = db.AppPreferences.FirstOrDefault(p => p.Key == key);
        if (row is null)
            db.AppPreferences.Add(new AppPreference { Key = key, Value = value });
        else
            row.Value = value;
        db.SaveChanges();
    }
}
