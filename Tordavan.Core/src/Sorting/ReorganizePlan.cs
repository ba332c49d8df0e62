using Tordavan.Core.Model;

namespace Tordavan.Core.Sorting;

/// <summary>One file of a plan and the path it is filed under.</summary>
public sealed record PlannedMove(MediaFile File, string TargetPath);

/// <summary>
/// Where each file goes: <see cref="ActionKind.Relocate"/> moves, <see cref="ActionKind.Export"/>
/// copies. <paramref name="Refused"/> are files the planner leaves where they are.
/// </summary>
public sealed record ReorganizePlan(
    ActionKind Kind, SortAxis Axis, string TargetRoot, IReadOnlyList<PlannedMove> Moves, IReadOnlyList<MediaFile> Refused)
{
    public long Bytes => Moves.Sum(m => m.File.SizeBytes);
}

/// <summary>What a reorganising run did.</summary>
public sealed record ReorganizeOutcome(string SessionId, ActionKind Kind, int Done, int Failed, long Bytes, IReadOnlyList<string> Failures);
