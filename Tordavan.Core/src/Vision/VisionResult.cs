namespace Tordavan.Core.Vision;

/// <summary>What vision found in one picture.</summary>
/// <param name="MaxEyeScore">The highest eyes-closed score of its faces.</param>
public sealed record VisionResult(int Faces, int EyesClosed, float MaxEyeScore, IReadOnlyList<DetectedSubject> Subjects);
