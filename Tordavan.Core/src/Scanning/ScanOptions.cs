namespace Tordavan.Core.Scanning;

/// <summary>What a scan walks and what it leaves out.</summary>
public sealed class ScanOptions
{
    /// <summary>Folders walked with all their sub-folders.</summary>
    public IReadOnlyList<string> Roots { get; init; } = [];

    /// <summary>Folders left out with everything below them, such as the quarantine.</summary>
    public IReadOnlyList<string> ExcludedPaths { get; init; } = [];

    /// <summary>Smaller files are skipped as <see cref="SkipReason.TooSmall"/>; the default skips empty files.</summary>
    public long MinFileSizeBytes { get; init; } = 1;
}
