namespace Tordavan.Core.Model;

/// <summary>
/// A set of files that show the same picture, with the one to keep.
/// </summary>
public sealed class CandidateGroup
{
    public long Id { get; set; }
    public GroupKind Kind { get; init; }
    public IReadOnlyList<MediaFile> Members { get; init; } = [];
    public long KeeperId { get; set; }
    public string? Reason { get; init; }
    public int VisualDistance { get; init; }
    /// <summary>RAW/JPEG partners within the group, each pair listed from both sides.</summary>
    public IReadOnlyDictionary<long, long> Sidecars { get; init; } = new Dictionary<long, long>();

    /// <summary>Members that may go: neither the keeper nor the keeper's partner.</summary>
    public int CandidateCount
    {
        get
        {
            long partner = PartnerOf(KeeperId);
            return Members.Count(m => m.Id != KeeperId && (partner == 0 || m.Id != partner));
        }
    }

    /// <summary>The file's partner in this group, 0 for none.</summary>
    public long PartnerOf(long id) => Sidecars.TryGetValue(id, out long partner) ? partner : 0;
}
