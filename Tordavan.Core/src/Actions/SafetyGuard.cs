using Tordavan.Core.Abstractions;
using Tordavan.Core.Grouping;
using Tordavan.Core.Model;
using Tordavan.Core.Platform;

namespace Tordavan.Core.Actions;

/// <summary>
/// The safety guard that stands between selection and file system.
///
/// Nothing reaches a file system without passing through here. The guard validates on <i>stable ids</i>,
/// not on paths: the selection was made against loaded groups, and the guard and the executor both speak
/// in file ids.
///
/// Rules per selected file:
/// <list type="bullet">
/// <item>Minimum one per group: a group whose members would all be selected is skipped entirely.</item>
/// <item>The file must still exist.</item>
/// <item>Pair rule: a file with a partner is only approved when the partner is selected as well.</item>
/// <item>Trash needs a trash location: for <see cref="ActionKind.Trash"/>, files on a volume without trash
/// are refused.</item>
/// </list>
/// </summary>
public sealed class SafetyGuard
{
    private readonly ITrashService _trash;

    public SafetyGuard(ITrashService trash)
    {
        _trash = trash;
    }

    /// <param name="groups">All loaded groups of a scan, for context: is a pair fully
    /// taken along? Does the group keep an image?</param>
    /// <param name="selectedFileIds">The files the user actually marked for acting. Ids come from the UI,
    /// not from the path.</param>
    /// <param name="kind">The intended action. <see cref="ActionKind.Trash"/> is refused at files without a
    /// trash location.</param>
    public SafetyVerdict Check(
        IReadOnlyList<CandidateGroup> groups,
        IReadOnlyCollection<long> selectedFileIds,
        ActionKind kind)
    {
        // Reuses the caller's set when it already is a HashSet, so every membership test below is
        // a constant-time lookup; any other collection is copied once, and duplicate ids collapse.
        var selected = selectedFileIds as HashSet<long> ?? new HashSet<long>(selectedFileIds);

        var approved = new List<MediaFile>();
        var rejected = new List<RejectedFile>();
        var warnings = new List<string>();

        // Instead of a hint at every file, the missing trash is reported once per affected volume.
        var volumesWithoutTrash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            var selectedMembers = group.Members.Where(m => selected.Contains(m.Id)).ToList();
            var keptMembers = group.Members.Where(m => !selected.Contains(m.Id)).ToList();

            // Groups the user did not touch produce neither rejections nor warnings.
            if (selectedMembers.Count == 0) continue;

            // At least one file survives the group.
            if (keptMembers.Count == 0)
            {
                // Every selected member of a fully selected group is rejected, not just one, so
                // the whole group is skipped rather than trimmed to a survivor chosen here.
                foreach (var f in selectedMembers)
                    rejected.Add(new RejectedFile(f, Localization.Strings.GuardLastImage));
                warnings.Add(string.Format(
                    Localization.Strings.GuardGroupSkipped(group.Members.Count),
                    group.Id, group.Kind, group.Members.Count));
                continue;
            }

            foreach (var file in selectedMembers)
            {
                if (!File.Exists(file.Path))
                {
                    rejected.Add(new RejectedFile(file, Localization.Strings.GuardFileGone));
                    continue;
                }

                // Pair rule: if the partner stays, this file stays too.
                var partnerId = group.PartnerOf(file.Id);
                // A partner id of 0 means no partner. A rejection is one-directional: the partner
                // may still be approved on its own checks.
                if (partnerId != 0 && !selected.Contains(partnerId))
                {
                    var partner = group.Members.FirstOrDefault(m => m.Id == partnerId);
                    rejected.Add(new RejectedFile(file,
                        Localization.Strings.GuardPairPart1 + (partner?.FileName ?? "einer zweiten Datei") + Localization.Strings.GuardPairPart2));
                    continue;
                }

                // The existence and pair checks run first, so a file is rejected for one reason
                // only and its volume is recorded only when it passed those checks.
                if (kind == ActionKind.Trash && !_trash.IsAvailableFor(file.Path))
                {
                    rejected.Add(new RejectedFile(file, Localization.Strings.GuardNoTrashHere));
                    volumesWithoutTrash.Add(VolumeInfo.VolumeKeyOf(file.Path));
                    continue;
                }

                approved.Add(file);
            }
        }

        // Volume warning instead of per-file spam: one entry per affected volume.
        foreach (var volumeKey in volumesWithoutTrash)
            warnings.Add(string.Format(Localization.Strings.GuardNoTrashOnVolume, volumeKey));

        // Group-level consistency problems are reported as warnings.
        foreach (var group in groups)
        {
            // Validation runs on every group, including untouched and skipped ones, so its
            // warnings do not depend on the selection. Only InvalidOperationException becomes a
            // warning; anything else propagates.
            try
            {
                SelectionPolicy.Validate(group);
            }
            catch (InvalidOperationException ex)
            {
                warnings.Add(ex.Message);
            }
        }

        return new SafetyVerdict(approved, rejected, warnings);
    }

    /// <summary>
    /// Builds an action preview from a verdict: number of approved files and the bytes they free,
    /// plus the verdict's warnings and a note on how many files were skipped.
    /// </summary>
    public static ActionPreview BuildPreview(SafetyVerdict verdict, ActionKind kind, int groupCount)
    {
        var warnings = new List<string>(verdict.Warnings);
        // Each rejected file counts once, so a skipped group adds all of its selected members to
        // this number.
        if (verdict.Rejected.Count > 0)
            warnings.Add(string.Format(Localization.Strings.GuardSkippedCount(verdict.Rejected.Count), verdict.Rejected.Count));

        return new ActionPreview(
            kind,
            verdict.Approved.Count,
            verdict.Approved.Sum(static f => f.SizeBytes),
            groupCount,
            warnings);
    }
}
