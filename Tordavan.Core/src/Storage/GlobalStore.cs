using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Tordavan.Core.Storage;

/// <summary>
/// The per-user store: a second SQLite file beside the library's default path. It holds what
/// belongs to the program rather than to one library: the known libraries, the statistics and
/// the program settings.
/// </summary>
public sealed class GlobalStore : IDisposable
{
    private const string FileName = "global.db";
    private const string CleanupSinceKey = "stats.cleanup_since";

    private const string Schema = """
        CREATE TABLE IF NOT EXISTS settings(
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS library(
            id              INTEGER PRIMARY KEY,
            path            TEXT NOT NULL UNIQUE,
            label           TEXT NOT NULL,
            created_utc     INTEGER NOT NULL,
            last_opened_utc INTEGER,
            forgotten_utc   INTEGER);
        CREATE TABLE IF NOT EXISTS library_snapshot(
            library_id INTEGER NOT NULL,
            kind       TEXT NOT NULL,
            key        TEXT NOT NULL,
            count      INTEGER NOT NULL,
            bytes      INTEGER NOT NULL);
        CREATE INDEX IF NOT EXISTS library_snapshot_library ON library_snapshot(library_id);
        CREATE TABLE IF NOT EXISTS cleanup_event(
            library_id INTEGER NOT NULL,
            action_id  INTEGER NOT NULL,
            ts_utc     INTEGER NOT NULL,
            kind       INTEGER NOT NULL,
            status     INTEGER NOT NULL,
            size_bytes INTEGER NOT NULL,
            session_id TEXT NOT NULL,
            UNIQUE(library_id, action_id));
        """;

    private GlobalStore(SqliteConnection connection) => Connection = connection;

    public SqliteConnection Connection { get; }

    /// <summary>Beside the library's default path (so beside <c>TORDAVAN_DB</c> when set).</summary>
    public static string DefaultPath()
        => Path.Combine(Path.GetDirectoryName(TordavanDatabase.DefaultPath()) ?? ".", FileName);

    /// <summary>Opens the store, at <see cref="DefaultPath"/> unless a path is given.</summary>
    public static GlobalStore Open(string? path = null)
        => new(SqliteFile.Open(path ?? DefaultPath(), Schema));

    public string? GetSetting(string key) => SqliteFile.GetSetting(Connection, key);

    public void SetSetting(string key, string value) => SqliteFile.SetSetting(Connection, key, value);

    /// <summary>
    /// Ticks from which library actions count for the statistics; 0 until the first reset.
    /// </summary>
    public long CleanupSince
        => long.TryParse(GetSetting(CleanupSinceKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)
            ? ticks : 0;

    /// <summary>
    /// Puts the statistics of every library back to zero: snapshots, mirrored actions and counters.
    /// Actions logged before now no longer count.
    /// </summary>
    public void ResetStatistics()
    {
        using var tx = Connection.BeginTransaction();
        SqliteFile.Execute(Connection, "DELETE FROM library_snapshot; DELETE FROM cleanup_event; DELETE FROM settings WHERE key LIKE 'stats.%';", tx);
        using var cmd = Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES($k, $v);";
        cmd.Parameters.AddWithValue("$k", CleanupSinceKey);
        cmd.Parameters.AddWithValue("$v", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    public void Dispose() => Connection.Dispose();
}
