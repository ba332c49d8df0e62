using System.Security;
using Tordavan.Core.Imaging;

namespace Tordavan.Core.Scanning;

/// <summary>
/// Walks the scan roots and yields the files worth analysing. What it leaves out goes to
/// <see cref="Tally"/>; a root it cannot read goes to <see cref="UnreachableRoots"/>.
/// </summary>
public sealed class FileEnumerator
{
    private static readonly EnumerationOptions OneLevel = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
    };

    private readonly ScanOptions _options;
    private readonly List<string> _unreachable = new();

    public FileEnumerator(ScanOptions options) => _options = options;

    public ScanTally Tally { get; } = new();

    /// <summary>Complete once <see cref="Enumerate"/> has run to its end.</summary>
    public IReadOnlyList<string> UnreachableRoots => _unreachable;

    public IEnumerable<ScannedFile> Enumerate(CancellationToken ct)
    {
        var excluded = _options.ExcludedPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath).ToList();
        var roots = _options.Roots.Select(Path.GetFullPath).Distinct(PathComparers.Identity).ToList();
        foreach (var root in roots)
        {
            // A root inside another root is walked with that one.
            if (roots.Any(other => !PathComparers.Identity.Equals(other, root) && IsUnder(root, other))) continue;

            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var folder = pending.Pop();
                List<FileSystemInfo> entries;
                try
                {
                    entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", OneLevel).ToList();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
                {
                    if (ReferenceEquals(folder, root)) _unreachable.Add(root);
                    else Tally.Skip(SkipReason.Unreadable, folder);
                    continue;
                }

                foreach (var entry in entries)
                {
                    if (excluded.Any(x => IsUnder(entry.FullName, x)))
                    {
                        Tally.Skip(SkipReason.ExcludedByUser, entry.FullName);
                        continue;
                    }
                    if (entry is DirectoryInfo directory)
                    {
                        // Linked folders are not followed, so a link loop cannot trap the walk.
                        if (!directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) pending.Push(directory.FullName);
                        continue;
                    }
                    if (entry is not FileInfo file) continue;
                    if (!FormatDetector.HasInterestingExtension(file.FullName))
                    {
                        Tally.Skip(SkipReason.UninterestingExtension, file.FullName);
                        continue;
                    }
                    if (file.Length < _options.MinFileSizeBytes)
                    {
                        Tally.Skip(SkipReason.TooSmall, file.FullName);
                        continue;
                    }
                    yield return new ScannedFile(file.FullName, file.Length, file.LastWriteTimeUtc);
                }
            }
        }
    }

    private static bool IsUnder(string path, string folder)
        => path.Equals(folder, PathComparers.IdentityComparison)
           || path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, PathComparers.IdentityComparison);
}
