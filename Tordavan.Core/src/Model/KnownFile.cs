namespace Tordavan.Core.Model;

/// <summary>
/// What the library already knows of a path, for the scan's skip decision.
/// </summary>
/// <param name="VisionRead">Whether subject detection has looked at the file.</param>
public sealed record KnownFile(long Id, long SizeBytes, long MtimeTicks, AnalysisStage Stage, bool VisionRead);
