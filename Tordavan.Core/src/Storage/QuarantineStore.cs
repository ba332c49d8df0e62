using System.Text.Json;
using Tordavan.Core.Scanning;

namespace Tordavan.Core.Storage;

/// <summary>One file held in the quarantine: where it came from and where it lies now.</summary>
public sealed class QuarantineEntry
{
    public required string OriginalPath { get; init; }
    public required string QuarantinePath { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>Lower-case hex, null when the file was never hashed.</summary>
    public string? Sha256 { get; init; }
    public required string SessionId { get; init; }
    public DateTime MovedUtc { get; init; }
}

/// <summary>The quarantine's manifest as read from disk.</summary>
public sealed record QuarantineManifest(IReadOnlyList<QuarantineEntry> Entries);

/// <summary>
/// The quarantine folder: files keep their original path below the root, and
/// <see cref="QuarantineDefaults.ManifestName"/> in the root lists every file held.
/// </summary>
public sealed class QuarantineStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public QuarantineStore(string root)
    {
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    public string ManifestPath => Path.Combine(Root, QuarantineDefaults.ManifestName);

    /// <summary>
    /// Where a file goes: its full path below the root (a drive letter becomes a folder), so the
    /// same file always maps to the same place.
    /// </summary>
    public string MapPath(string original)
    {
        var full = Path.GetFullPath(original);
        var pathRoot = Path.GetPathRoot(full) ?? string.Empty;
        var volume = pathRoot.Replace(":", string.Empty).Trim('/', '\\');
        return Path.Combine(Root, volume, full[pathRoot.Length..]);
    }

    public static string? HashToHex(byte[]? hash) => hash is null ? null : Convert.ToHexStringLower(hash);

    /// <summary>The manifest; an absent one is an empty quarantine.</summary>
    public QuarantineManifest Load()
    {
        if (!File.Exists(ManifestPath))
        {
            return new QuarantineManifest([]);
        }
        using var stream = File.OpenRead(ManifestPath);
        return JsonSerializer.Deserialize<QuarantineManifest>(stream, Json) ?? new QuarantineManifest([]);
    }

    public void Append(IReadOnlyCollection<QuarantineEntry> entries) => Save([.. Load().Entries, .. entries]);

    /// <summary>Drops the entries of the given quarantine paths.</summary>
    public void Remove(IReadOnlyCollection<string> quarantinePaths)
    {
        var gone = new HashSet<string>(quarantinePaths, PathComparers.Identity);
        Save([.. Load().Entries.Where(e => !gone.Contains(e.QuarantinePath))]);
    }

    void Save(IReadOnlyList<QuarantineEntry> entries)
    {
        Directory.CreateDirectory(Root);
        // Written beside and then moved over, so a crash never leaves half a manifest.
        var temp = ManifestPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new QuarantineManifest(entries), Json));
        File.Move(temp, ManifestPath, overwrite: true);
    }
}
