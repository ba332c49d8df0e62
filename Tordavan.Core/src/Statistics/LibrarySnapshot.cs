using Microsoft.Data.Sqlite;
using Tordavan.Core.Model;
using Tordavan.Core.Storage;

namespace Tordavan.Core.Statistics;

/// <summary>
/// Periodic snapshot of the active library's aggregates. They live in the
/// GLOBAL store (<c>library_snapshot</c>), keyed by library id, so
/// capacity history survives "delete library" — the library's own catalog
/// usually doesn't. <see cref="Capture"/> rewrites a library's rows from
/// its current summary; <see cref="Formats"/>/<see cref="Total"/> sum ALL
/// libraries' rows for the dashboard, which is what makes those numbers
/// durable rather than "the library you currently have loaded".
/// </summary>
public static class LibrarySnapshot
{
  public const string FormatKind = "format", YearKind = "year", CameraKind = "camera", TotalKind = "total";

  /// <summary>Wipe and rewrite one library's snapshot rows from its catalog's current summary.</summary>
  public static void Capture(GlobalStore store, TordavanDatabase library, long libraryId)
  {
    ArgumentNullException.ThrowIfNull(store);
    ArgumentNullException.ThrowIfNull(library);
    var rows = new List<(string kind, string key, int count, long bytes)>();
    Collect(library, "SELECT format, COUNT(*), COALESCE(SUM(size_bytes),0) FROM media_file GROUP BY format;",
      FormatKind, rows);
    // The year expression treats taken_at as .NET ticks: dividing by 10,000,000 gives seconds
    // since 0001-01-01, and subtracting 62135596800 shifts that to Unix seconds, so
    // 638400000000000000 ticks gives 63840000000 − 62135596800 = 1704403200, a 2024 timestamp.
    // Rows with no date group under the empty key.
    Collect(library, """
      SELECT CASE WHEN taken_at IS NULL THEN '' ELSE CAST(strftime('%Y', taken_at / 10000000 - 62135596800, 'unixepoch') AS TEXT) END,
             COUNT(*), COALESCE(SUM(size_bytes),0)
      FROM media_file GROUP BY 1;
      """, YearKind, rows);
    // Make and model are joined with a space and trimmed, so a file with only one of them keys as
    // that value alone; a file with neither keys as the empty string.
    Collect(library, """
      SELECT COALESCE(NULLIF(TRIM(COALESCE(camera_make,'') || ' ' || COALESCE(camera_model,'')), ''), ''),
             COUNT(*), COALESCE(SUM(size_bytes),0)
      FROM media_file GROUP BY 1;
      """, CameraKind, rows);
    // This query always returns exactly one row, so every capture writes a total row, with count 0
    // and bytes 0 for an empty catalog.
    Collect(library, "SELECT '', COUNT(*), COALESCE(SUM(size_bytes),0) FROM media_file;", TotalKind, rows);

    // All reads from the library finish before this transaction opens, and the delete and inserts
    // commit together, so readers of the store see either the old rows or the new set for this
    // library.
    using var txn = store.Connection.BeginTransaction();
    using (var del = store.Connection.CreateCommand())
    {
      del.Transaction = txn;
      del.CommandText = "DELETE FROM library_snapshot WHERE library_id = $i;";
      del.Parameters.AddWithValue("$i", libraryId);
      del.ExecuteNonQuery();
    }
    using (var ins = store.Connection.CreateCommand())
    {
      ins.Transaction = txn;
      ins.CommandText = "INSERT INTO library_snapshot(library_id, kind, key, count, bytes) VALUES($i, $k, $key, $c, $b);";
      // Parameters are created once and only their values change per row, so one command serves
      // every insert.
      var k = ins.Parameters.Add("$k", SqliteType.Text);
      var key = ins.Parameters.Add("$key", SqliteType.Text);
      var c = ins.Parameters.Add("$c", SqliteType.Integer);
      var b = ins.Parameters.Add("$b", SqliteType.Integer);
      ins.Parameters.AddWithValue("$i", libraryId);
      foreach (var row in rows)
      {
        k.Value = row.kind;
        key.Value = row.key;
        c.Value = row.count;
        b.Value = row.bytes;
        ins.ExecuteNonQuery();
      }
    }
    txn.Commit();
  }

  private static void Collect(TordavanDatabase library, string sql, string kind,
    List<(string kind, string key, int count, long bytes)> into)
  {
    using var cmd = library.Connection.CreateCommand();
    cmd.CommandText = sql;
    using var r = cmd.ExecuteReader();
    while (r.Read())
    {
      // A NULL key and an empty-string key both end up as the empty string, so they share a key in
      // the stored rows.
      var key = r.IsDBNull(0) ? string.Empty : r.GetValue(0).ToString() ?? string.Empty;
      into.Add((kind, key, r.GetInt32(1), r.GetInt64(2)));
    }
  }

  /// <summary>Aggregate format mix across every library's snapshot, largest first.</summary>
  public static IReadOnlyList<FormatShare> Formats(GlobalStore store)
  {
    ArgumentNullException.ThrowIfNull(store);
    using var cmd = store.Connection.CreateCommand();
    cmd.CommandText = "SELECT key, SUM(count), SUM(bytes) FROM library_snapshot "
      + "WHERE kind = 'format' GROUP BY key ORDER BY SUM(count) DESC;";
    var list = new List<FormatShare>();
    using var r = cmd.ExecuteReader();
    while (r.Read())
    {
      // Format keys are read back as integers cast to MediaFormat; rows whose key does not parse
      // as an integer are skipped rather than failing the whole list.
      if (int.TryParse(r.GetString(0), out int raw))
        list.Add(new FormatShare((MediaFormat)raw, r.GetInt32(1), r.GetInt64(2)));
    }
    return list;
  }

  public static (int Files, long Bytes) Total(GlobalStore store)
  {
    ArgumentNullException.ThrowIfNull(store);
    using var cmd = store.Connection.CreateCommand();
    cmd.CommandText = "SELECT COALESCE(SUM(count),0), COALESCE(SUM(bytes),0) FROM library_snapshot WHERE kind = 'total';";
    using var r = cmd.ExecuteReader();
    // SUM with COALESCE always yields one row, giving 0 and 0 when no snapshot exists.
    return r.Read() ? (r.GetInt32(0), r.GetInt64(1)) : (0, 0L);
  }

  /// <summary>How many distinct libraries the global store has snapshots for.</summary>
  public static int Libraries(GlobalStore store)
  {
    ArgumentNullException.ThrowIfNull(store);
    using var cmd = store.Connection.CreateCommand();
    cmd.CommandText = "SELECT COUNT(DISTINCT library_id) FROM library_snapshot;";
    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
  }
}
