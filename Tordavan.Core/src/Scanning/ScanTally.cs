namespace Tordavan.Core.Scanning;

/// <summary>Counts the skipped files by reason; the enumerator and every pipeline worker add to it at once.</summary>
public sealed class ScanTally
{
    /// <summary>How many paths are kept per reason as examples.</summary>
    public const int ExamplesPerReason = 5;

    private readonly object _lock = new();
    private readonly Dictionary<SkipReason, (int Count, List<string> Examples)> _skips = new();

    public void Skip(SkipReason reason, string path)
    {
        lock (_lock)
        {
            if (!_skips.TryGetValue(reason, out var entry)) entry = (0, new List<string>());
            if (entry.Examples.Count < ExamplesPerReason) entry.Examples.Add(path);
            _skips[reason] = (entry.Count + 1, entry.Examples);
        }
    }

    public ScanReport ToReport(IReadOnlyList<string> roots, long minFileSizeBytes, DateTime finishedUtc)
    {
        lock (_lock)
        {
            return new ScanReport(roots.ToList(), minFileSizeBytes, finishedUtc,
                _skips.OrderBy(s => s.Key)
                    .Select(s => new ScanReport.Skipped(s.Key, s.Value.Count, s.Value.Examples.ToList()))
                    .ToList());
        }
    }
}
