/*
 * Finds XMP and AAE side files next to media files in two ways. For one file, it probes candidate
 * names on disk. For many files, it lists each directory once and decides which media file owns
 * each side file. CandidateNames supplies both naming forms to both ways. Claim prefers a side
 * file whose name carries the media file's full name, and it reports side files with tied
 * claimants as ambiguous instead of assigning them.
 */
using Tordavan.Core.Model;

namespace Tordavan.Core.Actions;

/// <summary>
/// Begleitdateien (XMP, AAE), die neben einer Mediendatei liegen und mit ihr
/// verschoben oder gelöscht werden.
/// </summary>
public static class Sidecars
{
    public static readonly string[] Extensions = [".xmp", ".aae"];

    /// <summary>Die vorhandenen Begleitdateien einer einzelnen Mediendatei.</summary>
    public static IReadOnlyList<string> Of(string mediaPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(mediaPath);
        var directory = Path.GetDirectoryName(mediaPath);
        // A bare file name such as "bild.jpg" has no directory part, so nothing is probed and the
        // result is empty.
        if (string.IsNullOrEmpty(directory))
        {
            return [];
        }

        var found = new List<string>();
        foreach (var name in CandidateNames(Path.GetFileName(mediaPath)))
        {
            var candidate = Path.Combine(directory, name);
            if (File.Exists(candidate))
            {
                found.Add(candidate);
            }
        }
        return found;
    }

    /// <summary>Mögliche Namen: <c>bild.jpg.xmp</c> und <c>bild.xmp</c>.</summary>
    public static IEnumerable<string> CandidateNames(string mediaFileName)
    {
        var stem = Path.GetFileNameWithoutExtension(mediaFileName);
        // A name such as ".jpg" has an empty stem and yields no candidates.
        if (stem.Length == 0)
        {
            yield break;
        }

        foreach (var extension in Extensions)
        {
            yield return mediaFileName + extension;
            // For "bild.jpg" this yields "bild.jpg.xmp", "bild.xmp", "bild.jpg.aae" and
            // "bild.aae". For an extensionless "bild" the stem equals the name, so only "bild.xmp"
            // and "bild.aae" come out and no name repeats.
            if (!stem.Equals(mediaFileName, StringComparison.Ordinal))
            {
                yield return stem + extension;
            }
        }
    }

    /// <summary>
    /// Ordnet jede Begleitdatei genau einer Mediendatei zu. Ein Name mit voller
    /// Endung (<c>bild.jpg.xmp</c>) geht vor; beanspruchen mehrere Dateien
    /// dieselbe Begleitdatei gleichrangig, ist sie mehrdeutig und gehört keiner.
    /// </summary>
    public static (IReadOnlyDictionary<long, IReadOnlyList<string>>, IReadOnlyList<string>) Claim(IEnumerable<MediaFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        var claims = new Dictionary<string, List<(MediaFile File, bool Exact)>>(PathComparers.Identity);
        // Grouping by directory lets Neighbours list each directory once rather than once per
        // media file.
        foreach (var group in files.GroupBy(f => Path.GetDirectoryName(f.Path) ?? string.Empty, PathComparers.Identity))
        {
            var neighbours = Neighbours(group.Key);
            if (neighbours.Count == 0)
            {
                continue;
            }

            foreach (var file in group)
            {
                var name = Path.GetFileName(file.Path);
                foreach (var candidate in CandidateNames(name))
                {
                    // A candidate counts only if a file of that name was listed; the lookup uses
                    // PathComparers.Identity and yields the full path.
                    if (!neighbours.TryGetValue(candidate, out var sidecar))
                    {
                        continue;
                    }

                    // Exact holds when stripping the side file's extension leaves the whole media
                    // name: "bild.jpg.xmp" gives "bild.jpg" and matches, while "bild.xmp" gives
                    // "bild" and does not.
                    var exact = Path.GetFileNameWithoutExtension(candidate).Equals(name, StringComparison.OrdinalIgnoreCase);
                    if (!claims.TryGetValue(sidecar, out var claimants))
                    {
                        claimants = [];
                        claims[sidecar] = claimants;
                    }
                    claimants.Add((file, exact));
                }
            }
        }

        var owned = new Dictionary<long, IReadOnlyList<string>>();
        var ambiguous = new List<string>();
        foreach (var (sidecar, claimants) in claims)
        {
            // Example: "bild.jpg" and "bild.png" both claim "bild.xmp" inexactly, so there are two
            // preferred claimants and the file is ambiguous. "bild.jpg.xmp" has one exact
            // claimant, "bild.jpg", which owns it.
            var preferred = claimants.Where(c => c.Exact).ToList();
            if (preferred.Count == 0)
            {
                preferred = claimants;
            }

            if (preferred.Count != 1)
            {
                ambiguous.Add(sidecar);
                continue;
            }

            var owner = preferred[0].File;
            if (!owned.TryGetValue(owner.Id, out var sidecars))
            {
                sidecars = new List<string>();
                owned[owner.Id] = sidecars;
            }
            ((List<string>)sidecars).Add(sidecar);
        }

        // Sorting each owner's list and the ambiguous list fixes the output order, which
        // dictionary enumeration does not guarantee.
        foreach (var sidecars in owned.Values)
        {
            ((List<string>)sidecars).Sort(PathComparers.DisplayOrder);
        }
        ambiguous.Sort(PathComparers.DisplayOrder);

        return (owned, ambiguous);
    }

    static Dictionary<string, string> Neighbours(string directory)
    {
        var byName = new Dictionary<string, string>(PathComparers.Identity);
        // Files without a directory part were grouped under the empty key and get no neighbours.
        if (directory.Length == 0)
        {
            return byName;
        }

        foreach (var extension in Extensions)
        {
            try
            {
                // One pattern per extension lists only possible side files; later duplicates of a
                // name overwrite earlier ones.
                foreach (var path in Directory.EnumerateFiles(directory, "*" + extension))
                {
                    byName[Path.GetFileName(path)] = path;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Ein unlesbares Verzeichnis liefert keine Begleitdateien.
            }
        }
        return byName;
    }
}
