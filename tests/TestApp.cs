/*
 * Builds the program's service container against a uniquely named temporary SQLite file and
 * migrates it before any test uses it. Tests resolve services with Get and use SignUp to get a
 * signed-in session. Dispose releases the container, clears SQLite's connection pools and deletes
 * the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TorraNex.Desktop;
using TorraNex.Desktop.Services;

namespace TorraNex.Tests;

/// <summary>The program's own composition, pointed at a new temporary database file and migrated.</summary>
public sealed class TestApp : IDisposable
{
    public const string Password = "Secret-123";

    public string DatabasePath { get; } =
        Path.Combine(Path.GetTempPath(), $"torranex-test-{Guid.NewGuid():N}.db");

    public ServiceProvider Services { get; }

    public TestApp()
    {
        Services = AppComposition.Build(DatabasePath);
        Get<DatabaseInitializer>().MigrateAndConfigure();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Registers <paramref name="email"/>, signs in and, when <paramref name="company"/> is given, creates it as the active company.</summary>
    public SessionState SignUp(string email, string? company = "Acme")
    {
        var auth = Get<AuthAppService>();
        var reg = auth.RegisterUser(email, Password, Password, true, true);
        Assert.True(reg.Ok, reg.Error);
        // Each step asserts success and passes the service's error text as the failure message.
        Assert.True(auth.TryLogin(email, Password, false, out var state, out var error), error);
        if (company is not null)
        {
            var created = auth.CreateCompanyForUser(state!.UserId, company);
            Assert.True(created.Ok, created.Error);
            // The session is reloaded with the new company's id so that company becomes the active
            // one.
            auth.ReloadSessionCompanies(state, created.NewCompanyId);
        }
        Get<ISessionManager>().SetSession(state!);
        return state!;
    }

    public void Dispose()
    {
        Services.Dispose();
        // Pooled connections can keep the file open, so the pools are cleared before the delete.
        SqliteConnection.ClearAllPools();
        File.Delete(DatabasePath);
    }
}
