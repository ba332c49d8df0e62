using Microsoft.Data.Sqlite;

namespace Tordavan.Core.Storage;

/// <summary>
/// The library: one SQLite file holding the analysed files, their groups, the action log and the
/// library's settings. One connection for the session.
/// </summary>
public sealed class TordavanDatabase : IDisposable
{
    /// <summary>Environment variable that names the library file.</summary>
    public const string PathVariable = "TORDAVAN_DB";

    private const string Schema = """
        CREATE TABLE IF NOT EXISTS settings(
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS media_file(
            id                INTEGER PRIMARY KEY,
            path              TEXT NOT NULL UNIQUE,
            size_bytes        INTEGER NOT NULL,
            mtime_ticks       INTEGER NOT NULL,
            format            INTEGER NOT NULL,
            stage             INTEGER NOT NULL,
            flags             INTEGER NOT NULL DEFAULT 0,
            width             INTEGER NOT NULL DEFAULT 0,
            height            INTEGER NOT NULL DEFAULT 0,
            taken_at          INTEGER,
            camera_make       TEXT,
            camera_model      TEXT,
            orientation       INTEGER NOT NULL DEFAULT 1,
            aperture          REAL,
            exposure_seconds  REAL,
            iso               INTEGER,
            focal_length      REAL,
            focal_length35    REAL,
            shot_data_read    INTEGER NOT NULL DEFAULT 0,
            sha256            BLOB,
            phash             INTEGER,
            blur_score        REAL,
            exposure_score    REAL,
            quality_score     REAL,
            faces             INTEGER,
            eyes_closed       INTEGER,
            eye_score         REAL,
            is_favorite       INTEGER NOT NULL DEFAULT 0,
            keeper_chosen_utc INTEGER,
            run_id            INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS detected_subject(
            media_id     INTEGER NOT NULL REFERENCES media_file(id) ON DELETE CASCADE,
            label        TEXT NOT NULL,
            score        REAL NOT NULL,
            x            REAL NOT NULL,
            y            REAL NOT NULL,
            width        REAL NOT NULL,
            height       REAL NOT NULL,
            eye_score    REAL,
            eyes_covered INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS detected_subject_media ON detected_subject(media_id);
        CREATE TABLE IF NOT EXISTS candidate_group(
            id              INTEGER PRIMARY KEY,
            kind            INTEGER NOT NULL,
            keeper_id       INTEGER NOT NULL,
            reason          TEXT,
            visual_distance INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS group_member(
            group_id   INTEGER NOT NULL REFERENCES candidate_group(id) ON DELETE CASCADE,
            media_id   INTEGER NOT NULL,
            partner_id INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY(group_id, media_id));
        CREATE TABLE IF NOT EXISTS action_log(
            id            INTEGER PRIMARY KEY,
            session_id    TEXT NOT NULL,
            file_id       INTEGER NOT NULL,
            original_path TEXT NOT NULL,
            target_path   TEXT,
            kind          INTEGER NOT NULL,
            size_bytes    INTEGER NOT NULL,
            status        INTEGER NOT NULL,
            error         TEXT,
            ts_utc        INTEGER NOT NULL);
        CREATE INDEX IF NOT EXISTS action_log_session ON action_log(session_id);
        """;

    private TordavanDatabase(SqliteConnection connection, string filePath)
    {
        Connection = connection;
        FilePath = filePath;
    }

    public SqliteConnection Connection { get; }

    /// <summary>Full path of the library file.</summary>
    public string FilePath { get; }

    /// <summary>
    /// The library file: <c>TORDAVAN_DB</c> when set, else <c>library.db</c> in the user's local
    /// application data folder.
    /// </summary>
    public static string DefaultPath()
    {
        if (Environment.GetEnvironmentVariable(PathVariable) is { Length: > 0 } path)
            return Path.GetFullPath(path);
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Tordavan", "library.db");
    }

    /// <summary>Opens the library at the path, creating folder, file and schema as needed.</summary>
    public static TordavanDatabase Open(string path)
    {
        string full = Path.GetFullPath(path);
        return new TordavanDatabase(SqliteFile.Open(full, Schema), full);
    }

    public void Execute(string sql, SqliteTransaction? tx = null) => SqliteFile.Execute(Connection, sql, tx);

    public string? GetSetting(string key) => SqliteFile.GetSetting(Connection, key);

    public void SetSetting(string key, string value) => SqliteFile.SetSetting(Connection, key, value);

    /// <summary>Deletes the settings whose key matches the SQL LIKE pattern.</summary>
    public void DeleteSettings(string likePattern) => SqliteFile.DeleteSettings(Connection, likePattern);

    /// <summary>Gives freed pages back to the file system.</summary>
    public void Compact()
    {
        Checkpoint();
        Execute("VACUUM;");
        Checkpoint();
    }

    /// <summary>Writes a consistent copy of the library to <paramref name="targetPath"/>.</summary>
    public void CopyTo(string targetPath)
    {
        string full = Path.GetFullPath(targetPath);
        if (Path.GetDirectoryName(full) is { Length: > 0 } folder)
            Directory.CreateDirectory(folder);
        // VACUUM INTO refuses an existing file.
        File.Delete(full);
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "VACUUM INTO $target;";
        cmd.Parameters.AddWithValue("$target", full);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Moves the write-ahead log into the main file.</summary>
    public void Checkpoint() => Execute("PRAGMA wal_checkpoint(TRUNCATE);");

    public void Dispose() => Connection.Dispose();
}
