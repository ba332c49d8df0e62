using System.Text.Json.Serialization;

namespace Tordavan.Core.Scanning;

/// <summary>What the last scan walked and what it left out, reason by reason.</summary>
public sealed record ScanReport(
    IReadOnlyList<string> Roots,
    long MinFileSizeBytes,
    DateTime? FinishedUtc,
    IReadOnlyList<ScanReport.Skipped> Skips)
{
    /// <summary>No scan has run yet.</summary>
    public static ScanReport Empty { get; } = new([], 0, null, []);

    [JsonIgnore]
    public int SkippedTotal => Skips.Sum(s => s.Count);

    /// <summary>The files left out for one reason, with the first few of their paths.</summary>
    public sealed record Skipped(SkipReason Reason, int Count, IReadOnlyList<string> Examples);
}
