using System.Globalization;
using Tordavan.Core.Actions;
using Tordavan.Core.Model;
using Tordavan.Core.Storage;

namespace Tordavan.Core.Sorting;

/// <summary>
/// Files the files of sort nodes into folders along a sort axis below a target root, moving
/// (<see cref="ActionKind.Relocate"/>) or copying (<see cref="ActionKind.Export"/>) them. Every
/// file, and every side file that goes with it, is logged first, so a move can be undone.
/// </summary>
public sealed class LibraryReorganizer
{
    readonly ActionLogRepository _log;
    readonly MediaRepository _media;

    public LibraryReorganizer(TordavanDatabase db)
    {
        _log = new ActionLogRepository(db);
        _media = new MediaRepository(db);
    }

    /// <summary>
    /// Plans the target of every file: <c>targetRoot/folder/name</c>, the folder from
    /// <see cref="FolderOf"/>; a name already taken gets " (2)", " (3)", ... A file already at its
    /// target is refused, and so is a move into a folder nested inside the file's own analysis root
    /// (an intra-library move); filing into the root itself is filing back into its library.
    /// </summary>
    public static ReorganizePlan Plan(
        IReadOnlyList<SortNode> nodes, SortAxis axis, string targetRoot, ActionKind kind, IReadOnlyList<string> sourceRoots)
    {
        if (kind is not (ActionKind.Relocate or ActionKind.Export))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        var root = Path.GetFullPath(targetRoot);
        var roots = sourceRoots.Select(Path.GetFullPath).ToList();
        var taken = new HashSet<string>(PathComparers.Identity);
        var seen = new HashSet<long>();
        var moves = new List<PlannedMove>();
        var refused = new List<MediaFile>();

        foreach (var file in nodes.SelectMany(n => n.Files))
        {
            if (!seen.Add(file.Id))
            {
                continue;
            }
            var folder = Path.Combine(root, FolderOf(file, axis));
            if (kind == ActionKind.Relocate
                && roots.FirstOrDefault(r => IsInside(file.Path, r)) is { } own
                && IsInside(root, own) && !PathComparers.Identity.Equals(root, Path.TrimEndingDirectorySeparator(own)))
            {
                refused.Add(file);
                continue;
            }
            var target = Path.Combine(folder, file.FileName);
            if (PathComparers.Identity.Equals(target, Path.GetFullPath(file.Path)))
            {
                refused.Add(file);
                continue;
            }
            var stem = Path.GetFileNameWithoutExtension(file.FileName);
            var extension = Path.GetExtension(file.FileName);
            for (var n = 2; taken.Contains(target) || File.Exists(target); n++)
            {
                target = Path.Combine(folder, $"{stem} ({n}){extension}");
            }
            taken.Add(target);
            moves.Add(new PlannedMove(file, target));
        }
        return new ReorganizePlan(kind, axis, root, moves, refused);
    }

    /// <summary>
    /// The folder a file goes to: Time gives <c>yyyy/yyyy-MM-dd</c> of the capture day (the file's
    /// own date when it has none), Camera the camera's name, Format the file type.
    /// </summary>
    public static string FolderOf(MediaFile file, SortAxis axis) => axis switch
    {
        SortAxis.Time => (file.TakenAt ?? file.ModifiedUtc.ToLocalTime()) is var day
            ? Path.Combine(day.ToString("yyyy", CultureInfo.InvariantCulture), day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            : "",
        SortAxis.Camera => Clean(CameraName(file)),
        SortAxis.Format => file.Format.ToString(),
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>Carries the plan out as one session; each file is logged before it moves.</summary>
    public ReorganizeOutcome Execute(string sessionId, ReorganizePlan plan, IProgress<ActionTick>? progress, CancellationToken ct)
    {
        int done = 0, failed = 0;
        long bytes = 0;
        var failures = new List<string>();
        var (sidecars, _) = Sidecars.Claim(plan.Moves.Select(m => m.File));

        for (var i = 0; i < plan.Moves.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (file, target) = plan.Moves[i];
            progress?.Report(new ActionTick(i, plan.Moves.Count, file.Path));
            var source = file.Path;
            if (Carry(sessionId, plan.Kind, file.Id, source, file.SizeBytes, target, failures))
            {
                if (plan.Kind == ActionKind.Relocate)
                {
                    _media.UpdatePath(file.Id, target);
                    file.Path = target;
                }
                done++;
                bytes += file.SizeBytes;
                foreach (var side in sidecars.GetValueOrDefault(file.Id) ?? [])
                {
                    var info = new FileInfo(side);
                    Carry(sessionId, plan.Kind, 0, side, info.Exists ? info.Length : 0, SideTarget(source, target, side), failures);
                }
            }
            else
            {
                failed++;
            }
        }
        progress?.Report(new ActionTick(plan.Moves.Count, plan.Moves.Count, string.Empty));
        return new ReorganizeOutcome(sessionId, plan.Kind, done, failed, bytes, failures);
    }

    /// <summary>Logs, then moves or copies one file; false when it failed.</summary>
    bool Carry(string sessionId, ActionKind kind, long fileId, string source, long size, string target, List<string> failures)
    {
        var entry = new ActionRecord
        {
            SessionId = sessionId,
            FileId = fileId,
            OriginalPath = source,
            Kind = kind,
            SizeBytes = size,
            Status = ActionStatus.Pending,
        };
        _log.Append(entry);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (kind == ActionKind.Relocate)
            {
                ActionExecutor.MoveAcrossVolumes(source, target);
            }
            else
            {
                File.Copy(source, target, overwrite: false);
            }
            _log.UpdateStatus(entry.Id, ActionStatus.Done, target);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failures.Add(Path.GetFileName(source) + ": " + ex.Message);
            _log.UpdateStatus(entry.Id, ActionStatus.Failed, null, ex.Message);
            return false;
        }
    }

    /// <summary>A side file's target: beside the photo's target, renamed as the photo was.</summary>
    static string SideTarget(string photo, string photoTarget, string side)
    {
        var name = Path.GetFileName(side);
        var photoName = Path.GetFileName(photo);
        var stem = Path.GetFileNameWithoutExtension(photoName);
        var renamed = name.StartsWith(photoName, StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileName(photoTarget) + name[photoName.Length..]
            : Path.GetFileNameWithoutExtension(photoTarget) + name[stem.Length..];
        return Path.Combine(Path.GetDirectoryName(photoTarget)!, renamed);
    }

    static string CameraName(MediaFile file)
    {
        var make = file.CameraMake?.Trim() ?? "";
        var model = file.CameraModel?.Trim() ?? "";
        // Models often repeat the make ("Canon" + "Canon EOS 5D").
        var name = model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : (make + " " + model).Trim();
        return name.Length == 0 ? MediaFormat.Unknown.ToString() : name;
    }

    static string Clean(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string([.. name.Select(c => invalid.Contains(c) || c == '\\' ? '_' : c)]).Trim().TrimEnd('.');
        return clean.Length == 0 ? "_" : clean;
    }

    static bool IsInside(string path, string root)
    {
        var full = Path.GetFullPath(path);
        var prefix = Path.TrimEndingDirectorySeparator(root);
        return PathComparers.Identity.Equals(full, prefix)
            || full.StartsWith(prefix + Path.DirectorySeparatorChar, PathComparers.IdentityComparison);
    }
}
