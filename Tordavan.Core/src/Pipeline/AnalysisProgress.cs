namespace Tordavan.Core.Pipeline;

/// <summary>A snapshot of a running analysis, reported every 200 ms.</summary>
public sealed record AnalysisProgress(
    AnalysisPhase Phase,
    int Enumerated,
    int MetadataDone,
    int SignatureDone,
    int Skipped,
    int Failed,
    long BytesProcessed,
    TimeSpan Elapsed);
