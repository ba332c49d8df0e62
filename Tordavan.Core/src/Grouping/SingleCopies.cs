using Tordavan.Core.Model;

namespace Tordavan.Core.Grouping;

/// <summary>
/// Fotos, die keiner Gruppe angehoeren.
/// </summary>
public static class SingleCopies
{
    /// <summary>
    /// Findet die Fotos, die in keiner Gruppe stehen.
    /// </summary>
    /// <remarks>
    /// Ein Paarmitglied faellt weg, wenn sein Partner in einer Gruppe steht. Ebenso faellt das
    /// Geschwister einer RAW- oder MPO-Datei weg, wenn sein Partner unter den Dateien ist, damit die
    /// Aufnahme nur einmal zaehlt.
    /// </remarks>
    public static IReadOnlyList<MediaFile> Find(
        IReadOnlyList<MediaFile> files, IReadOnlyList<CandidateGroup> groups, SidecarPairs? pairs = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(groups);
        var grouped = new HashSet<long>();
        foreach (CandidateGroup group in groups)
        {
            foreach (MediaFile member in group.Members)
            {
                grouped.Add(member.Id);
            }
        }

        // Without given pairs they are built from the same files, so partners outside this list
        // are never found.
        pairs ??= SidecarPairs.Build(files);
        var result = new List<MediaFile>();
        // ToDictionary throws on duplicate Ids, so every file must have a unique Id.
        var ids = files.ToDictionary(file => file.Id);
        foreach (MediaFile file in files)
        {
            if (!file.Format.IsPhoto() || grouped.Contains(file.Id))
            {
                continue;
            }

            // Die Aufnahme zaehlt wie eine einzige Datei.
            long? partner = pairs.PartnerOf(file.Id);
            // A grouped partner hides either side. Otherwise only the sibling of the RAW or MPO file
            // is dropped when its partner is present, so the RAW or MPO file represents the shot.
            if (partner is { } partnerId
                && (grouped.Contains(partnerId) || (!SidecarPairs.IsCompanion(file) && ids.ContainsKey(partnerId))))
            {
                continue;
            }

            result.Add(file);
        }
        return result;
    }
}
