using System.Globalization;
using Microsoft.Data.Sqlite;
using Tordavan.Core.Storage;

namespace Tordavan.Core.Statistics;

/// <summary>
/// Tordavan's own work totals — how much scanning it has done — kept in the
/// GLOBAL store (<c>stats.*</c>) so they survive a library being deleted
/// along with its catalog.
/// </summary>
public static class LifetimeCounters
{
  private const string FilesKey = "stats.files_scanned";
  private const string RunsKey = "stats.scan_runs";
  private const string SinceKey = "stats.counting_since";
  private const string MigratedKey = "global.migrated_from";

  /// <summary>Add a completed scan's file count to the lifetime totals and stamp the counting-start date.</summary>
  public static void RecordScan(GlobalStore store, long filesSeen)
  {
    ArgumentNullException.ThrowIfNull(store);
    // Negative counts are ignored so a bad caller cannot lower the lifetime totals.
    if (filesSeen < 0) return;
    // Each counter is a read-then-write of a text setting, so two scans recording at the same time
    // could lose one increment.
    store.SetSetting(FilesKey, (Read(store, FilesKey) + filesSeen).ToString(CultureInfo.InvariantCulture));
    store.SetSetting(RunsKey, (Read(store, RunsKey) + 1).ToString(CultureInfo.InvariantCulture));
    MarkCountingStart(store);
  }

  /// <summary>
  /// Stamp the "counting since" date if it isn't already set, so the
  /// lifetime counters have an honest lower bound.
  /// </summary>
  public static void MarkCountingStart(GlobalStore store)
  {
    ArgumentNullException.ThrowIfNull(store);
    // Only the first call stamps the date; later scans keep the earliest start.
    if (store.GetSetting(SinceKey) == null)
      store.SetSetting(SinceKey, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
  }

  public static LifetimeTotals Read(GlobalStore store)
  {
    ArgumentNullException.ThrowIfNull(store);
    return new LifetimeTotals(Read(store, FilesKey), Read(store, RunsKey), ReadSince(store));
  }

  /// <summary>
  /// One-time move of a library's <c>stats.%</c> values into the
  /// global store. Added, not overwritten. The library's path is recorded
  /// so it is not migrated twice, and its keys are then removed.
  /// </summary>
  public static void MigrateFromLibrary(GlobalStore store, TordavanDatabase library)
  {
    ArgumentNullException.ThrowIfNull(store);
    ArgumentNullException.ThrowIfNull(library);
    // Paths are normalized as the registry does, so the same library reached through a relative path
    // (or, where the file system ignores case, a different letter case) matches one entry.
    string fullPath = LibraryRegistry.Normalize(library.FilePath);
    string migrated = store.GetSetting(MigratedKey) ?? string.Empty;
    // The migrated list is newline-separated; an empty setting splits to no entries.
    if (migrated.Split('\n', StringSplitOptions.RemoveEmptyEntries).Contains(fullPath)) return;

    long files = ReadRaw(library.GetSetting(FilesKey));
    long runs = ReadRaw(library.GetSetting(RunsKey));
    long purgedBytes = ReadRaw(library.GetSetting("stats.purged_bytes"));
    long purgedCount = ReadRaw(library.GetSetting("stats.purged_count"));
    // Library values are added to the global ones, not copied over them; ReadRaw turns missing,
    // unparsable or negative values into 0, which these guards then skip.
    if (files > 0) store.SetSetting(FilesKey, (Read(store, FilesKey) + files).ToString(CultureInfo.InvariantCulture));
    if (runs > 0) store.SetSetting(RunsKey, (Read(store, RunsKey) + runs).ToString(CultureInfo.InvariantCulture));
    if (purgedBytes > 0) store.SetSetting("stats.purged_bytes", (Read(store, "stats.purged_bytes") + purgedBytes).ToString(CultureInfo.InvariantCulture));
    if (purgedCount > 0) store.SetSetting("stats.purged_count", (Read(store, "stats.purged_count") + purgedCount).ToString(CultureInfo.InvariantCulture));

    // The earlier of the two counting-start dates wins, so the merged totals keep the oldest lower
    // bound.
    if (library.GetSetting(SinceKey) is { } since && ParseTicks(since) is { } date)
    {
      var existing = ReadSince(store);
      if (existing is null || date < existing.Value) store.SetSetting(SinceKey, date.Ticks.ToString(CultureInfo.InvariantCulture));
    }
    // The path is recorded before the library keys are deleted, so if deletion fails the library
    // is still not merged a second time.
    store.SetSetting(MigratedKey, migrated.Length == 0 ? fullPath : migrated + "\n" + fullPath);
    try { library.DeleteSettings("stats.%"); }
    catch (SqliteException) { /* read-only library: the totals were read, not double-added */ }
  }

  private static DateTime? ReadSince(GlobalStore store)
  {
    if (store.GetSetting(SinceKey) is not { } raw) return null;
    return ParseTicks(raw);
  }

  private static DateTime? ParseTicks(string raw)
  {
    // Ticks must be positive and within DateTime range; anything else reads as no date rather than
    // throwing.
    bool valid = long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)
      && ticks > 0 && ticks <= DateTime.MaxValue.Ticks;
    return valid ? new DateTime(ticks, DateTimeKind.Utc) : null;
  }

  private static long Read(GlobalStore store, string key) => ReadRaw(store.GetSetting(key));

  private static long ReadRaw(string? value)
    => value is not null && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) && v >= 0
      ? v : 0;
}
