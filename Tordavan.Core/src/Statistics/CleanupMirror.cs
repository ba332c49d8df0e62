/*
 * Copies the library's cleanup attempts with a nonzero status, at or after the store's floor
 * timestamp, into the store's ledger. It first buffers the matching rows from the library
 * connection. Then, in one transaction on the store connection, it upserts them keyed by library
 * and action id. Because it upserts, running it again updates rows instead of duplicating them.
 */
using Microsoft.Data.Sqlite;
using Tordavan.Core.Storage;

namespace Tordavan.Core.Statistics;

/// <summary>
/// Mirrors cleanup <c>action_log</c> rows whose status is not 0 from
/// <c>action.db</c> into the global <c>cleanup_event</c> ledger.
/// The mirror reads <c>action_log</c> without writing it.
/// </summary>
public static class CleanupMirror
{
    /// <summary>
    /// Upserts the library's attempts at or after the floor. Idempotent on
    /// (library_id, action_id).
    /// </summary>
    /// <returns>Number of rows mirrored.</returns>
    public static int Sync(GlobalStore store, TordavanDatabase library, long libraryId)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(library);

        // Buffering the rows closes the library reader before any write starts, and it lets an
        // empty result skip the transaction.
        var rows = new List<(long Id, long Ts, int Kind, int Status, long Size, string Session)>();
        using (var read = library.Connection.CreateCommand())
        {
            read.CommandText =
                "SELECT id, ts_utc, kind, status, size_bytes, session_id " +
                "FROM action_log " +
                "WHERE status <> 0 AND ts_utc >= $since;";
            // The comparison is >=, so a row stamped exactly at the floor is included.
            read.Parameters.AddWithValue("$since", store.CleanupSince);
            using var rd = read.ExecuteReader();
            while (rd.Read())
                rows.Add((rd.GetInt64(0), rd.GetInt64(1), rd.GetInt32(2),
                          rd.GetInt32(3), rd.GetInt64(4), rd.GetString(5)));
        }
        // With no matching rows, it returns 0 and opens no transaction.
        if (rows.Count == 0) return 0;

        using var transaction = store.Connection.BeginTransaction();
        using var cmd = store.Connection.CreateCommand();
        cmd.Transaction = transaction;
        // On conflict, only status and size_bytes are replaced, and ts_utc, kind and session_id
        // keep their first values. For example, a second run after an action's status changed from
        // 1 to 2 updates that ledger row in place.
        cmd.CommandText =
            "INSERT INTO cleanup_event(library_id, action_id, ts_utc, kind, status, size_bytes, session_id)\n" +
            "VALUES($lib, $act, $ts, $kind, $status, $size, $session)\n" +
            "ON CONFLICT(library_id, action_id) DO UPDATE SET\n" +
            "    status     = excluded.status,\n" +
            "    size_bytes = excluded.size_bytes;";
        // Parameters are created once and rebound for each row; $lib stays fixed for the whole
        // batch.
        var lib     = cmd.Parameters.Add("$lib",     SqliteType.Integer);
        var act     = cmd.Parameters.Add("$act",     SqliteType.Integer);
        var ts      = cmd.Parameters.Add("$ts",      SqliteType.Integer);
        var kind    = cmd.Parameters.Add("$kind",    SqliteType.Integer);
        var status  = cmd.Parameters.Add("$status",  SqliteType.Integer);
        var size    = cmd.Parameters.Add("$size",    SqliteType.Integer);
        var session = cmd.Parameters.Add("$session", SqliteType.Text);
        lib.Value = libraryId;

        foreach (var r in rows)
        {
            act.Value     = r.Id;
            ts.Value      = r.Ts;
            kind.Value    = r.Kind;
            status.Value  = r.Status;
            size.Value    = r.Size;
            session.Value = r.Session;
            _ = cmd.ExecuteNonQuery();
        }
        // If any insert throws, Commit is never reached and disposing the transaction rolls back
        // the whole batch. The count returned includes both inserted and updated rows.
        transaction.Commit();
        return rows.Count;
    }
}
