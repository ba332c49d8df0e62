namespace Tordavan.Core.Pipeline;

/// <summary>
/// The successive phases of the analysis pipeline.
/// </summary>
public enum AnalysisPhase
{
    /// <summary>
    /// Idle is the zero default; phases run in declaration order until Completed or Cancelled.
    /// </summary>
    Idle,
    Enumerating,
    Metadata,
    Signatures,
    Grouping,
    Completed,
    Cancelled,
}
