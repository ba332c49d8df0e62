namespace Tordavan.Core.Storage;

public static class LibraryCheck
{
    /// <summary>
    /// Checks every indexed file. Synchronous.
    /// </summary>
    public static LibraryStatus Run(TordavanDatabase db, IReadOnlyList<string> roots,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(roots);

        // Missing drive roots can't prove anything about the files under them
        // (an unmounted share is not a deleted file).
        var existingRoots = new List<string>();
        var missingRoots = new List<string>();
        foreach (string raw in roots)
        {
            string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw));
            (Directory.Exists(full) ? existingRoots : missingRoots).Add(full);
        }

        int total = 0, missing = 0, changed = 0, skippedOffline = 0;

        // One Exists(dir) per distinct folder, not per file.
        var dirCache = new Dictionary<string, bool>(PathComparers.Identity);

        using var cmd = db.Connection.CreateCommand();
        cmd.CommandText = "SELECT path, size_bytes, mtime_ticks FROM media_file;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            string path = reader.GetString(0);

            // Under a missing drive root: the whole drive is offline, not the
            // file deleted. Count separately so callers can report honestly.
            if (missingRoots.Count > 0 && Under(path, missingRoots))
            {
                skippedOffline++;
                continue;
            }

            string? dir = Path.GetDirectoryName(path);
            if (dir is { Length: > 0 })
            {
                if (!dirCache.TryGetValue(dir, out bool dirExists))
                {
                    dirExists = Directory.Exists(dir);
                    dirCache[dir] = dirExists;
                }
                if (!dirExists)
                {
                    skippedOffline++;
                    continue;
                }
            }

            total++;
            var fi = new FileInfo(path);
            if (!fi.Exists)
            {
                missing++;
                continue;
            }

            if (fi.Length == reader.GetInt64(1)
                && fi.LastWriteTimeUtc.Ticks == reader.GetInt64(2))
            {
                continue;
            }
            changed++;
        }

        return new LibraryStatus(total, missing, changed, missingRoots, skippedOffline);
    }

    private static bool Under(string path, List<string> roots)
    {
        foreach (string root in roots)
        {
            if (!path.StartsWith(root, PathComparers.IdentityComparison)) continue;
            if (path.Length == root.Length || path[root.Length] == Path.DirectorySeparatorChar)
                return true;
        }
        return false;
    }
}
