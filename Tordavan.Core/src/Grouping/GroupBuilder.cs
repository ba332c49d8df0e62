using System.Globalization;
using Tordavan.Core.Imaging;
using Tordavan.Core.Model;

namespace Tordavan.Core.Grouping;

/// <summary>
/// Finds the groups among the library's files: equal content first, then pictures that look alike,
/// then bursts. Each content counts once after the exact pass: its keeper stands for the copies in
/// the later passes, so every other file sits in one group at most.
/// </summary>
public sealed class GroupBuilder
{
    private readonly GroupingOptions _options;

    public GroupBuilder(GroupingOptions options) => _options = options;

    public GroupingResult Build(IReadOnlyList<MediaFile> files)
    {
        var pairs = SidecarPairs.Build(files);
        var groups = new List<CandidateGroup>();
        var representatives = new List<MediaFile>();

        foreach (var same in files.GroupBy(f => f.Sha256 is { Length: > 0 } sha ? Convert.ToHexString(sha) : "#" + f.Id))
        {
            var members = same.ToList();
            if (Add(groups, GroupKind.ExactDuplicate, members, pairs, "Identical content (SHA-256)") is { } group)
                representatives.Add(members.First(m => m.Id == group.KeeperId));
            else
                representatives.AddRange(members);
        }

        // Files without a perceptual hash take part in exact groups only.
        var hashed = representatives.Where(f => f.PHash is not null).ToList();
        var alike = new UnionFind(hashed.Count);
        for (int i = 0; i < hashed.Count; i++)
            for (int j = i + 1; j < hashed.Count; j++)
                if (PerceptualHash.Distance(hashed[i].PHash!.Value, hashed[j].PHash!.Value) <= _options.VisualThreshold)
                    alike.Union(i, j);

        var inVisual = new HashSet<long>();
        foreach (var cluster in alike.Clusters())
        {
            var members = cluster.Select(i => hashed[i]).ToList();
            int spread = Spread(members);
            if (Add(groups, GroupKind.VisualDuplicate, members, pairs,
                    $"Look alike: perceptual hashes at most {spread} of 64 bits apart", spread) is not null)
                inVisual.UnionWith(members.Select(m => m.Id));
        }

        if (_options.BurstGap > TimeSpan.Zero)
            FindBursts(groups, representatives.Where(f => f.TakenAt is not null && !inVisual.Contains(f.Id)), pairs);

        return new GroupingResult(groups);
    }

    /// <summary>Shots of one camera, each within <see cref="GroupingOptions.BurstGap"/> of the one before.</summary>
    private void FindBursts(List<CandidateGroup> groups, IEnumerable<MediaFile> dated, SidecarPairs pairs)
    {
        foreach (var camera in dated.GroupBy(f => (f.CameraMake, f.CameraModel)))
        {
            var run = new List<MediaFile>();
            foreach (var file in camera.OrderBy(f => f.TakenAt).ThenBy(f => f.Path, StringComparer.Ordinal))
            {
                if (run.Count > 0 && file.TakenAt - run[^1].TakenAt > _options.BurstGap)
                {
                    AddBurst(groups, run, pairs);
                    run = new List<MediaFile>();
                }
                run.Add(file);
            }
            AddBurst(groups, run, pairs);
        }
    }

    private static void AddBurst(List<CandidateGroup> groups, List<MediaFile> run, SidecarPairs pairs)
    {
        var seconds = (run[^1].TakenAt!.Value - run[0].TakenAt!.Value).TotalSeconds;
        Add(groups, GroupKind.Burst, run, pairs,
            string.Format(CultureInfo.InvariantCulture, "Taken within {0:0.#} s by the same camera", seconds), Spread(run));
    }

    /// <summary>
    /// Adds the group when its members hold at least two shots: a RAW and its JPEG partner are
    /// one shot, never a group of their own.
    /// </summary>
    private static CandidateGroup? Add(List<CandidateGroup> groups, GroupKind kind, List<MediaFile> members,
        SidecarPairs pairs, string reason, int visualDistance = 0)
    {
        var sidecars = pairs.Within(members.Select(m => m.Id));
        if (members.Count - sidecars.Count / 2 < 2) return null;

        var chosen = SelectionPolicy.Create(kind, members, visualDistance, sidecars);
        var group = new CandidateGroup
        {
            Kind = chosen.Kind,
            Members = chosen.Members,
            KeeperId = chosen.KeeperId,
            VisualDistance = chosen.VisualDistance,
            Sidecars = chosen.Sidecars,
            Reason = reason,
        };
        groups.Add(group);
        return group;
    }

    /// <summary>The largest perceptual-hash distance between two members that have one; 0 without.</summary>
    private static int Spread(List<MediaFile> members)
    {
        int spread = 0;
        for (int i = 0; i < members.Count; i++)
            for (int j = i + 1; j < members.Count; j++)
                if (members[i].PHash is { } a && members[j].PHash is { } b)
                    spread = Math.Max(spread, PerceptualHash.Distance(a, b));
        return spread;
    }
}
