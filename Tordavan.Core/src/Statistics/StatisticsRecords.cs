using Tordavan.Core.Model;
using Tordavan.Core.Storage;

namespace Tordavan.Core.Statistics;

/// <summary>Tordavan's own work totals across all libraries.</summary>
public sealed record LifetimeTotals(long FilesScanned, long ScanRuns, DateTime? CountingSince);

/// <summary>Files of one format: how many and their size.</summary>
public sealed partial record FormatShare(MediaFormat Format, int Count, long Bytes);

/// <summary>Every recorded library together.</summary>
public sealed record AllLibraries(int Libraries, int Files, long Bytes, IReadOnlyList<FormatShare> Formats)
{
    public static AllLibraries Empty { get; } = new(0, 0, 0, []);

    /// <summary>Worth showing only when it says more than the open library does: two or more libraries.</summary>
    public bool WorthShowing => Libraries > 1;
}

/// <summary>Where the removed bytes went.</summary>
/// <param name="TrulyFreedBytes">Bytes deleted for good (the quarantine purged).</param>
/// <param name="QuarantinedBytes">Bytes held in the quarantine now.</param>
/// <param name="HandledBytes">Everything the cleanup touched: freed, trashed, held and restored.</param>
public sealed record CleanupBalance(
    long TrulyFreedBytes, long QuarantinedBytes, long TrashedBytes, long RestoredBytes, long FreedBytes,
    long HandledBytes, long LargestSessionBytes, int FreedCount, int TrashedCount, int QuarantinedCount,
    int RestoredCount, int SessionCount, DateTime? FirstAction);

/// <summary>Bytes removed in the month starting at <paramref name="Start"/>.</summary>
public sealed record MonthlyCleanup(DateTime Start, long Bytes);

/// <summary>Photos taken in a year; a null year for photos without a date.</summary>
public sealed record YearCount(int? Year, int Count);

public sealed record NamedCount(string Name, int Count, long Bytes);

/// <summary>How far the library reaches in time.</summary>
public sealed record CollectionSpan(int Total, DateTime? Oldest, DateTime? Newest, int DistinctDays, int WithoutExif);

/// <summary>Files in groups of one kind, and what removing all but the keepers would give back.</summary>
public sealed record GroupKindShare(GroupKind Kind, int Files, long ReclaimableBytes);

/// <summary>A folder holding many redundant copies; <paramref name="Share"/> = Redundant / Files.</summary>
public sealed record FolderHotspot(string Path, int Redundant, int Files, long ReclaimableBytes, double Share);

public sealed record Bucket(string Label, int Count);

/// <summary>Everything the statistics screen shows, read at one moment.</summary>
public sealed record StatisticsData(
    CleanupBalance Balance, LifetimeTotals Lifetime, IReadOnlyList<MonthlyCleanup> History, IReadOnlyList<YearCount> Years,
    IReadOnlyList<FormatShare> Formats, IReadOnlyList<NamedCount> Cameras, CollectionSpan Span,
    IReadOnlyList<GroupKindShare> GroupKinds, IReadOnlyList<FolderHotspot> Hotspots, IReadOnlyList<Bucket> FocalLengths,
    IReadOnlyList<Bucket> IsoValues, IReadOnlyList<Bucket> Apertures, IReadOnlyList<Bucket> Hours, AllLibraries All);

/// <summary>The library as loaded for the main window: its files, its groups and its totals.</summary>
public sealed record LoadedLibrary(IReadOnlyList<MediaFile> Files, IReadOnlyList<CandidateGroup> Groups, MediaTotals Statistics);
