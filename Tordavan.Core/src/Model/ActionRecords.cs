namespace Tordavan.Core.Model;

/// <summary>Progress of an action run; the last tick has Index = Total and an empty path.</summary>
public sealed record ActionTick(int Index, int Total, string Path);

/// <summary>What an action run did.</summary>
public sealed record ActionOutcome(string SessionId, ActionKind Kind, int Done, int Failed, long BytesFreed, IReadOnlyList<string> Failures);

/// <summary>A file the safety check held back, and why.</summary>
public sealed record RejectedFile(MediaFile File, string Reason);

/// <summary>The safety check's answer for a selection.</summary>
public sealed record SafetyVerdict(IReadOnlyList<MediaFile> Approved, IReadOnlyList<RejectedFile> Rejected, IReadOnlyList<string> Warnings);

/// <summary>What an action would touch, shown before it runs.</summary>
public sealed record ActionPreview(ActionKind Kind, int FileCount, long Bytes, int GroupCount, IReadOnlyList<string> Warnings);

/// <summary>What an undo put back.</summary>
public sealed record UndoOutcome(int Restored, int Failed, int ManualRequired, IReadOnlyList<string> Messages);

/// <summary>One action session of the log.</summary>
/// <param name="Completed">Records still Done, i.e. not undone.</param>
public sealed record SessionSummary(string SessionId, int Completed);
