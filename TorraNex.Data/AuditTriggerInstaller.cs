/*
 * Makes AuditEvents rows append-only in the database by creating two triggers that abort any
 * update or delete on that table. Both statements run on one explicitly opened connection, which
 * is closed afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace TorraNex.Data
{
    public static class AuditTriggerInstaller
    {
        public static void EnsureInstalled(DatabaseFacade database)
        {
            database.OpenConnection();
            try
            {
                using var cmd = database.GetDbConnection().CreateCommand();
                // IF NOT EXISTS makes repeated calls harmless, but the AuditEvents table must
                // already exist when this runs.
                cmd.CommandText = """
                CREATE TRIGGER IF NOT EXISTS audit_events_before_update
                BEFORE UPDATE ON AuditEvents
                BEGIN
                  SELECT RAISE(ABORT, 'AuditEvent rows are immutable');
                END;
                """;
                cmd.ExecuteNonQuery();

                cmd.CommandText = """
                CREATE TRIGGER IF NOT EXISTS audit_events_before_delete
                BEFORE DELETE ON AuditEvents
                BEGIN
                  SELECT RAISE(ABORT, 'AuditEvent rows are immutable');
                END;
                """;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                // Runs even if a statement throws, so the connection opened above is always
                // released.
                database.CloseConnection();
            }
        }
    }
}
