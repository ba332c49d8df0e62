using Tordavan.Core.Grouping;
using Tordavan.Core.Imaging;
using Tordavan.Core.Model;
using Tordavan.Core.Scanning;
using Tordavan.Core.Vision;

namespace Tordavan.Core.Pipeline;

public sealed class PipelineOptions
{
    public required ScanOptions Scan { get; init; }
    public AnalysisStage TargetStage { get; init; } = AnalysisStage.Signature;
    public bool ForceReanalysis { get; init; }

    /// <summary>
    /// Runs the ONNX subject detection alongside the perceptual-hash pass.
    /// Off by default: a perceptual hash groups by what a photo <em>looks</em> like,
    /// and subject detection adds faces and closed eyes to that picture.
    /// </summary>
    public bool DetectSubjects { get; init; }

    /// <summary>Worker count for each CPU-bound stage (decode/hash, pHash).</summary>
    public int Workers { get; init; } = Math.Max(2, Environment.ProcessorCount);

    /// <summary>Bounded channel capacity — the backpressure lever.</summary>
    public int ChannelCapacity { get; init; } = 4096;

    /// <summary>
    /// A batch is flushed at 512 files or once 750 ms have passed since the last flush, checked on
    /// each arrival.
    /// </summary>
    public int WriteBatchSize { get; init; } = 512;
    public TimeSpan WriteFlushInterval { get; init; } = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Target edge for the decoder; the decoder is also given a minimum edge of 320.
    /// </summary>
    public int WorkingEdge { get; init; } = QualityMetrics.WorkingEdge;
    public bool UseEmbeddedThumbnails { get; init; } = true;

    public float EyesClosedAbove { get; init; } = 0.4f;

    /// <summary>
    /// Passed to the vision analyzer to leave covered eyes out of the eyes-closed decision.
    /// </summary>
    public bool IgnoreCoveredEyes { get; init; }

    /// <summary>Where the ONNX models live; a subsystem-local option, not app config.</summary>
    public VisionModels Models { get; init; } = VisionModels.FromApplicationFolder();

    public GroupingOptions Grouping { get; init; } = new();
}
