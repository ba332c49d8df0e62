using System.Globalization;
using Microsoft.Data.Sqlite;
using Tordavan.Core.Model;
using Tordavan.Core.Statistics;

namespace Tordavan.Core.Storage;

/// <summary>
/// The figures of the statistics screen. The cleanup figures come from the per-user store (every
/// library's mirrored actions), or from the library's own log while there is no store; the
/// collection figures come from the open library.
/// </summary>
public sealed class StatisticsRepository
{
    private const string PurgedBytesKey = "stats.purged_bytes";
    private const string PurgedCountKey = "stats.purged_count";
    private const long TicksPerDay = TimeSpan.TicksPerDay;

    private readonly TordavanDatabase _db;
    private readonly GlobalStore? _store;

    public StatisticsRepository(TordavanDatabase db, GlobalStore? store)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _store = store;
    }

    /// <summary>Adds what a quarantine purge deleted for good to the standing totals.</summary>
    public static void RecordPurge(GlobalStore store, long bytes, int count)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (bytes < 0 || count < 0) return;
        store.SetSetting(PurgedBytesKey, (ReadLong(store.GetSetting(PurgedBytesKey)) + bytes).ToString(CultureInfo.InvariantCulture));
        store.SetSetting(PurgedCountKey, (ReadLong(store.GetSetting(PurgedCountKey)) + count).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Where the removed bytes went; <paramref name="heldBytes"/> is what the quarantine holds now.</summary>
    public CleanupBalance Balance(long heldBytes, int heldCount)
    {
        var events = CleanupEvents();
        var done = events.Where(e => e.Status == ActionStatus.Done).ToList();
        var trashed = done.Where(e => e.Kind == ActionKind.Trash).ToList();
        var restored = events.Where(e => e.Status == ActionStatus.Undone).ToList();
        long freedBytes = _store is null ? 0 : ReadLong(_store.GetSetting(PurgedBytesKey));
        int freedCount = _store is null ? 0 : (int)ReadLong(_store.GetSetting(PurgedCountKey));
        var sessions = events.Where(e => e.Status is ActionStatus.Done or ActionStatus.Undone)
            .GroupBy(e => e.Session)
            .Select(g => g.Where(e => e.Status == ActionStatus.Done).Sum(e => e.Bytes))
            .ToList();
        long trashedBytes = trashed.Sum(e => e.Bytes), restoredBytes = restored.Sum(e => e.Bytes);
        return new CleanupBalance(
            TrulyFreedBytes: freedBytes,
            QuarantinedBytes: heldBytes,
            TrashedBytes: trashedBytes,
            RestoredBytes: restoredBytes,
            FreedBytes: freedBytes,
            HandledBytes: freedBytes + trashedBytes + heldBytes + restoredBytes,
            LargestSessionBytes: sessions.DefaultIfEmpty(0).Max(),
            FreedCount: freedCount,
            TrashedCount: trashed.Count,
            QuarantinedCount: heldCount,
            RestoredCount: restored.Count,
            SessionCount: sessions.Count,
            FirstAction: events.Count == 0 ? null : new DateTime(events.Min(e => e.Ts), DateTimeKind.Utc));
    }

    /// <summary>Bytes removed per month, from the first month with an action, at most <paramref name="months"/> back.</summary>
    public IReadOnlyList<MonthlyCleanup> MonthlyHistory(int months)
    {
        var done = CleanupEvents().Where(e => e.Status == ActionStatus.Done).ToList();
        if (done.Count == 0 || months <= 0) return [];
        var now = DateTime.UtcNow;
        var last = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var first = new DateTime(done.Min(e => e.Ts), DateTimeKind.Utc);
        var start = new DateTime(first.Year, first.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        if (start < last.AddMonths(1 - months)) start = last.AddMonths(1 - months);
        var list = new List<MonthlyCleanup>();
        for (var month = start; month <= last; month = month.AddMonths(1))
        {
            long from = month.Ticks, to = month.AddMonths(1).Ticks;
            list.Add(new MonthlyCleanup(month, done.Where(e => e.Ts >= from && e.Ts < to).Sum(e => e.Bytes)));
        }
        return list;
    }

    /// <summary>Photos per year taken, oldest first; those without a date last.</summary>
    public IReadOnlyList<YearCount> ByYear()
    {
        var byYear = new SortedDictionary<int, int>();
        int undated = 0;
        foreach (long? taken in TakenTicks())
        {
            if (taken is { } t) byYear[new DateTime(t).Year] = byYear.GetValueOrDefault(new DateTime(t).Year) + 1;
            else undated++;
        }
        var list = byYear.Select(p => new YearCount(p.Key, p.Value)).ToList();
        if (undated > 0) list.Add(new YearCount(null, undated));
        return list;
    }

    public IReadOnlyList<FormatShare> ByFormat()
        => new MediaRepository(_db).FormatBreakdown().Select(f => new FormatShare(f.Format, f.Count, f.Bytes)).ToList();

    /// <summary>Photos per camera, most first; files without one under <paramref name="noCameraLabel"/>.</summary>
    public IReadOnlyList<NamedCount> ByCamera(string noCameraLabel)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT TRIM(COALESCE(camera_make,'') || ' ' || COALESCE(camera_model,'')), COUNT(*), COALESCE(SUM(size_bytes),0)
            FROM media_file GROUP BY 1 ORDER BY 2 DESC, 1;
            """;
        var list = new List<NamedCount>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string name = r.GetString(0);
            list.Add(new NamedCount(name.Length == 0 ? noCameraLabel : name, r.GetInt32(1), r.GetInt64(2)));
        }
        return list;
    }

    public CollectionSpan Span()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(*), MIN(taken_at), MAX(taken_at), COUNT(DISTINCT taken_at / $day), COALESCE(SUM((flags & $noExif) <> 0), 0)
            FROM media_file;
            """;
        cmd.Parameters.AddWithValue("$day", TicksPerDay);
        cmd.Parameters.AddWithValue("$noExif", (int)MediaFlags.NoExif);
        using var r = cmd.ExecuteReader();
        r.Read();
        return new CollectionSpan(r.GetInt32(0),
            r.IsDBNull(1) ? null : new DateTime(r.GetInt64(1)),
            r.IsDBNull(2) ? null : new DateTime(r.GetInt64(2)),
            r.GetInt32(3), r.GetInt32(4));
    }

    /// <summary>Files per group kind and the bytes of all members but the keepers.</summary>
    public IReadOnlyList<GroupKindShare> ByGroupKind()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT g.kind, COUNT(*), COALESCE(SUM(CASE WHEN m.media_id <> g.keeper_id THEN f.size_bytes END), 0)
            FROM group_member m
            JOIN candidate_group g ON g.id = m.group_id
            JOIN media_file f ON f.id = m.media_id
            GROUP BY g.kind ORDER BY g.kind;
            """;
        var list = new List<GroupKindShare>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new GroupKindShare((GroupKind)r.GetInt32(0), r.GetInt32(1), r.GetInt64(2)));
        return list;
    }

    /// <summary>The <paramref name="top"/> folders with the most bytes in redundant copies.</summary>
    public IReadOnlyList<FolderHotspot> Hotspots(int top)
    {
        var files = new Dictionary<string, int>(PathComparers.Identity);
        var redundant = new Dictionary<string, (int Count, long Bytes)>(PathComparers.Identity);
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT f.path, f.size_bytes,
                       EXISTS(SELECT 1 FROM group_member m JOIN candidate_group g ON g.id = m.group_id
                              WHERE m.media_id = f.id AND g.keeper_id <> f.id)
                FROM media_file f;
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string folder = Path.GetDirectoryName(r.GetString(0)) ?? string.Empty;
                files[folder] = files.GetValueOrDefault(folder) + 1;
                if (!r.GetBoolean(2)) continue;
                var (count, bytes) = redundant.GetValueOrDefault(folder);
                redundant[folder] = (count + 1, bytes + r.GetInt64(1));
            }
        }
        return redundant
            .Select(p => new FolderHotspot(p.Key, p.Value.Count, files[p.Key], p.Value.Bytes, (double)p.Value.Count / files[p.Key]))
            .OrderByDescending(h => h.ReclaimableBytes).ThenBy(h => h.Path, PathComparers.DisplayOrder)
            .Take(Math.Max(0, top))
            .ToList();
    }

    /// <summary>Photos per focal length (35 mm equivalent where known).</summary>
    public IReadOnlyList<Bucket> FocalLengths()
        => Buckets("COALESCE(focal_length35, focal_length)",
            [(24, "< 24 mm"), (35, "24–35 mm"), (50, "35–50 mm"), (85, "50–85 mm"), (135, "85–135 mm"), (300, "135–300 mm")],
            "≥ 300 mm");

    public IReadOnlyList<Bucket> IsoValues()
        => Buckets("iso",
            [(150, "≤ 100"), (300, "200"), (600, "400"), (1200, "800"), (2400, "1600"), (4800, "3200")],
            "≥ 6400");

    public IReadOnlyList<Bucket> Apertures()
        => Buckets("aperture",
            [(2, "< f/2"), (2.8, "f/2–2.8"), (4, "f/2.8–4"), (5.6, "f/4–5.6"), (8, "f/5.6–8"), (11, "f/8–11")],
            "≥ f/11");

    /// <summary>Photos per hour of the day they were taken, 00 to 23; empty when none has a date.</summary>
    public IReadOnlyList<Bucket> ByHour()
    {
        var hours = new int[24];
        bool any = false;
        foreach (long? taken in TakenTicks())
        {
            if (taken is not { } t) continue;
            hours[new DateTime(t).Hour]++;
            any = true;
        }
        return any ? hours.Select((n, h) => new Bucket(h.ToString("00", CultureInfo.InvariantCulture), n)).ToList() : [];
    }

    /// <summary>Counts the values of a column below each bound; empty when no file has one.</summary>
    private List<Bucket> Buckets(string column, (double Below, string Label)[] bounds, string lastLabel)
    {
        var counts = new int[bounds.Length + 1];
        bool any = false;
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = $"SELECT {column} FROM media_file WHERE {column} IS NOT NULL AND {column} > 0;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            double value = r.GetDouble(0);
            int i = Array.FindIndex(bounds, b => value < b.Below);
            counts[i < 0 ? bounds.Length : i]++;
            any = true;
        }
        if (!any) return [];
        return bounds.Select(b => b.Label).Append(lastLabel).Select((label, i) => new Bucket(label, counts[i])).ToList();
    }

    private List<long?> TakenTicks()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT taken_at FROM media_file;";
        var list = new List<long?>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.IsDBNull(0) ? null : r.GetInt64(0));
        return list;
    }

    /// <summary>Trash and quarantine actions: every library's from the store, else this library's own.</summary>
    private List<(long Ts, ActionKind Kind, ActionStatus Status, long Bytes, string Session)> CleanupEvents()
    {
        SqliteConnection connection = _store?.Connection ?? _db.Connection;
        using var cmd = connection.CreateCommand();
        cmd.CommandText = (_store is null
            ? "SELECT ts_utc, kind, status, size_bytes, session_id FROM action_log"
            : "SELECT ts_utc, kind, status, size_bytes, session_id FROM cleanup_event")
            + " WHERE kind IN ($trash, $quarantine);";
        cmd.Parameters.AddWithValue("$trash", (int)ActionKind.Trash);
        cmd.Parameters.AddWithValue("$quarantine", (int)ActionKind.Quarantine);
        var list = new List<(long, ActionKind, ActionStatus, long, string)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((r.GetInt64(0), (ActionKind)r.GetInt32(1), (ActionStatus)r.GetInt32(2), r.GetInt64(3), r.GetString(4)));
        return list;
    }

    private static long ReadLong(string? value)
        => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) && v >= 0 ? v : 0;
}
