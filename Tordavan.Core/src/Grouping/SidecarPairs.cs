using Tordavan.Core.Model;

namespace Tordavan.Core.Grouping;

/// <summary>
/// Ordnet RAW-Dateien ihren gleichnamigen Geschwistern im selben Ordner zu.
/// </summary>
/// <remarks>
/// <para>
/// Eine RAW-Datei (oder eine MPO-Datei) und ihr Geschwister gleichen Namens gelten als eine Aufnahme.
/// Allein der gleiche Ordner und der gleiche Name ohne Endung reichen zur Feststellung.
/// </para>
/// <para>
/// Mehrdeutige Faelle, etwa eine RAW ohne Geschwister oder zwei Geschwister zu
/// einer RAW, bilden kein Paar.
/// </para>
/// </remarks>
public sealed class SidecarPairs
{
    private readonly Dictionary<long, long> _partnerById;

    private SidecarPairs(Dictionary<long, long> partnerById) => _partnerById = partnerById;

    /// <summary>Leere Zuordnung, etwa wenn noch gar nichts gesichtet wurde.</summary>
    public static SidecarPairs Empty { get; } = new(new Dictionary<long, long>());

    /// <summary>Anzahl der Eintraege; jedes Paar zaehlt in beiden Richtungen.</summary>
    public int Count => _partnerById.Count;

    /// <summary>
    /// Bildet die Paare aus den uebergebenen Dateien.
    /// </summary>
    /// <param name="files">Alle inventarisierten Dateien; nur Fotos werden betrachtet.</param>
    public static SidecarPairs Build(IReadOnlyList<MediaFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // The key uses the path comparer, so whether "IMG.CR2" and "img.jpg" pair depends on that
        // comparer's case rule.
        var byKey = new Dictionary<string, (List<MediaFile> Companions, List<MediaFile> Carriers)>(PathComparers.Identity);

        foreach (MediaFile file in files)
        {
            if (!file.Format.IsPhoto())
            {
                continue;
            }

            // Schluessel: Ordner und Basisname ohne Endung.
            string folder = Path.GetDirectoryName(file.Path) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(file.Path);
            // A file named only by an extension has no stem and would otherwise share a key with
            // the folder itself.
            if (stem.Length == 0)
            {
                continue;
            }
            string key = Path.Combine(folder, stem);

            if (!byKey.TryGetValue(key, out (List<MediaFile> Companions, List<MediaFile> Carriers) bucket))
            {
                bucket = (new List<MediaFile>(), new List<MediaFile>());
                byKey[key] = bucket;
            }

            (IsCompanion(file) ? bucket.Companions : bucket.Carriers).Add(file);
        }

        var partnerById = new Dictionary<long, long>();
        foreach ((string _, (List<MediaFile> Companions, List<MediaFile> Carriers) bucket) in byKey)
        {
            // Nur die eindeutigen Paare; Mehrdeutiges bleibt offen.
            if (bucket.Companions.Count != 1 || bucket.Carriers.Count != 1)
            {
                continue;
            }

            MediaFile companion = bucket.Companions[0];
            MediaFile carrier = bucket.Carriers[0];
            // Each pair is stored in both directions, which is why Count is twice the number of
            // pairs.
            partnerById[companion.Id] = carrier.Id;
            partnerById[carrier.Id] = companion.Id;
        }

        return new SidecarPairs(partnerById);
    }

    internal static bool IsCompanion(MediaFile file)
        => file.Format.IsRaw()
           || string.Equals(Path.GetExtension(file.Path), ".mpo", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gibt den Partner einer Datei zurueck, sofern sie Paarmitglied ist.
    /// </summary>
    /// <param name="fileId">Kennung der Datei.</param>
    public long? PartnerOf(long fileId)
        => _partnerById.TryGetValue(fileId, out long partner) ? partner : null;

    /// <summary>
    /// Ob eine Datei ein Geschwister hat.
    /// </summary>
    public bool HasPartner(long fileId)
        => _partnerById.ContainsKey(fileId);

    /// <summary>
    /// Die Paare, deren beide Teile in der Auswahl liegen.
    /// </summary>
    /// <param name="ids">Dateien, deren Geschwister gesucht wird.</param>
    /// <returns>Zuordnung der Eingabedatei zu ihrem Geschwister.</returns>
    public IReadOnlyDictionary<long, long> Within(IEnumerable<long> ids)
    {
        // An incoming HashSet is used as is, keeping its comparer; any other sequence is copied
        // and duplicates collapse.
        HashSet<long> selection = ids is HashSet<long> set ? set : [.. ids];
        var result = new Dictionary<long, long>();
        foreach (long id in selection)
        {
            // A pair is reported only when both halves are selected, and then once from each side.
            if (PartnerOf(id) is { } partner && selection.Contains(partner))
            {
                result[id] = partner;
            }
        }
        return result;
    }
}
