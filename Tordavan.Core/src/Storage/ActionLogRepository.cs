using Tordavan.Core.Model;

namespace Tordavan.Core.Storage;

/// <summary>
/// The library's action log (<c>action_log</c>): one row per file an action touched, the source of undo.
/// </summary>
public sealed class ActionLogRepository
{
    private const string Columns = "id, session_id, file_id, original_path, target_path, kind, size_bytes, status, error, ts_utc";

    private readonly TordavanDatabase _db;

    public ActionLogRepository(TordavanDatabase db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>Stores the record and sets its <see cref="ActionRecord.Id"/>.</summary>
    public void Append(ActionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO action_log(session_id, file_id, original_path, target_path, kind, size_bytes, status, error, ts_utc)
            VALUES($session, $file, $original, $target, $kind, $size, $status, $error, $ts) RETURNING id;
            """;
        cmd.Parameters.AddWithValue("$session", record.SessionId);
        cmd.Parameters.AddWithValue("$file", record.FileId);
        cmd.Parameters.AddWithValue("$original", record.OriginalPath);
        cmd.Parameters.AddWithValue("$target", (object?)record.TargetPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$kind", (int)record.Kind);
        cmd.Parameters.AddWithValue("$size", record.SizeBytes);
        cmd.Parameters.AddWithValue("$status", (int)record.Status);
        cmd.Parameters.AddWithValue("$error", (object?)record.Error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ts", record.TimestampUtc.ToUniversalTime().Ticks);
        record.Id = Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>Sets a record's status and error; a null target path keeps the stored one.</summary>
    public void UpdateStatus(long id, ActionStatus status, string? targetPath, string? error = null)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE action_log SET status = $status, target_path = COALESCE($target, target_path), error = $error WHERE id = $id;";
        cmd.Parameters.AddWithValue("$status", (int)status);
        cmd.Parameters.AddWithValue("$target", (object?)targetPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>A session's records in the order they were logged.</summary>
    public IReadOnlyList<ActionRecord> BySession(string sessionId)
        => Query("WHERE session_id = $s ORDER BY id", ("$s", sessionId));

    /// <summary>Every session, newest first.</summary>
    public IReadOnlyList<SessionSummary> Sessions()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT session_id, SUM(status = $done) FROM action_log
            GROUP BY session_id ORDER BY MIN(ts_utc) DESC, MAX(id) DESC;
            """;
        cmd.Parameters.AddWithValue("$done", (int)ActionStatus.Done);
        var list = new List<SessionSummary>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new SessionSummary(r.GetString(0), r.GetInt32(1)));
        return list;
    }

    /// <summary>The file's latest action that is still Done, or null.</summary>
    public ActionRecord? LatestDoneForFile(long fileId)
        => Query("WHERE file_id = $f AND status = $done ORDER BY id DESC LIMIT 1",
            ("$f", fileId), ("$done", (int)ActionStatus.Done)).FirstOrDefault();

    /// <summary>For every file, its latest action that is still Done.</summary>
    public IReadOnlyDictionary<long, ActionRecord> LatestDoneByFile()
    {
        var map = new Dictionary<long, ActionRecord>();
        foreach (ActionRecord record in Query("WHERE status = $done ORDER BY id", ("$done", (int)ActionStatus.Done)))
            map[record.FileId] = record;
        return map;
    }

    private List<ActionRecord> Query(string where, params (string Name, object Value)[] parameters)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM action_log {where};";
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        var list = new List<ActionRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new ActionRecord
            {
                Id = r.GetInt64(0),
                SessionId = r.GetString(1),
                FileId = r.GetInt64(2),
                OriginalPath = r.GetString(3),
                TargetPath = r.IsDBNull(4) ? null : r.GetString(4),
                Kind = (ActionKind)r.GetInt32(5),
                SizeBytes = r.GetInt64(6),
                Status = (ActionStatus)r.GetInt32(7),
                Error = r.IsDBNull(8) ? null : r.GetString(8),
                TimestampUtc = new DateTime(r.GetInt64(9), DateTimeKind.Utc),
            });
        }
        return list;
    }
}
