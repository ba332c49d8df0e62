using Tordavan.Core.Storage;

namespace Tordavan.Core.Actions;

/// <summary>
/// What a purge deleted (or, from <see cref="QuarantinePurge.Preview"/>, would delete): files and
/// bytes, the files it leaves alone (see <see cref="PurgeVerdict"/>) and the deletions that failed.
/// </summary>
public sealed record PurgeOutcome(int Deleted, long BytesFreed, int Skipped, int Failed, IReadOnlyList<string> Failures);

/// <summary>
/// Empties the quarantine for good. Only a file that lies inside the quarantine, is no link and
/// still has the size the manifest recorded is deleted; a file already gone leaves the manifest.
/// </summary>
public sealed class QuarantinePurge
{
    readonly QuarantineStore _store;

    public QuarantinePurge(QuarantineStore store)
    {
        _store = store;
    }

    public PurgeOutcome Preview()
    {
        var entries = _store.Load().Entries;
        var deletable = entries.Where(e => Check(e) == PurgeVerdict.Delete).ToList();
        return new PurgeOutcome(deletable.Count, deletable.Sum(e => e.SizeBytes),
            entries.Count(e => Check(e) is not (PurgeVerdict.Delete or PurgeVerdict.Missing)), 0, []);
    }

    public PurgeOutcome Execute(CancellationToken ct)
    {
        int deleted = 0, skipped = 0, failed = 0;
        long freed = 0;
        var failures = new List<string>();
        var dropped = new List<string>();
        try
        {
            foreach (var entry in _store.Load().Entries)
            {
                ct.ThrowIfCancellationRequested();
                var verdict = Check(entry);
                if (verdict == PurgeVerdict.Missing)
                {
                    dropped.Add(entry.QuarantinePath);
                    continue;
                }
                if (verdict != PurgeVerdict.Delete)
                {
                    skipped++;
                    continue;
                }
                try
                {
                    File.Delete(entry.QuarantinePath);
                    dropped.Add(entry.QuarantinePath);
                    deleted++;
                    freed += entry.SizeBytes;
                    PruneEmptyFolders(Path.GetDirectoryName(entry.QuarantinePath));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed++;
                    failures.Add(Path.GetFileName(entry.QuarantinePath) + ": " + ex.Message);
                }
            }
        }
        finally
        {
            if (dropped.Count > 0)
            {
                _store.Remove(dropped);
            }
        }
        return new PurgeOutcome(deleted, freed, skipped, failed, failures);
    }

    /// <summary>Whether one manifest entry may be deleted.</summary>
    public PurgeVerdict Check(QuarantineEntry entry)
    {
        var full = Path.GetFullPath(entry.QuarantinePath);
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(_store.Root) + Path.DirectorySeparatorChar, PathComparers.IdentityComparison)
            || full == _store.ManifestPath)
        {
            return PurgeVerdict.Outside;
        }
        var info = new FileInfo(full);
        if (info.LinkTarget is not null)
        {
            return PurgeVerdict.Link;
        }
        if (!info.Exists)
        {
            return PurgeVerdict.Missing;
        }
        return info.Length == entry.SizeBytes ? PurgeVerdict.Delete : PurgeVerdict.SizeChanged;
    }

    /// <summary>Removes the folders a purge emptied, up to the quarantine root.</summary>
    void PruneEmptyFolders(string? dir)
    {
        var root = Path.TrimEndingDirectorySeparator(_store.Root);
        while (dir is not null && dir.Length > root.Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
            dir = Path.GetDirectoryName(dir);
        }
    }
}
