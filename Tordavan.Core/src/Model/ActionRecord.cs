namespace Tordavan.Core.Model;

/// <summary>
/// One row in the action log / undo history. Kept deliberately explicit so
/// every sorting run is fully reversible.
/// </summary>
public sealed class ActionRecord
{
    public long Id { get; set; }
    public required string SessionId { get; init; }
    public long FileId { get; init; }
    public required string OriginalPath { get; init; }
    public string? TargetPath { get; set; }
    public required ActionKind Kind { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Status, Error and TargetPath stay mutable so a record can be updated after the action runs.
    /// </summary>
    public ActionStatus Status { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Defaults to the UTC time the record object is created.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
}
