namespace Tordavan.Core.Imaging;

/// <summary>
/// The histogram reading of <see cref="QualityMetrics.Exposure(byte[])"/>. A problem is clipping:
/// a fifth of the frame crushed to black or blown to white.
/// </summary>
public sealed record ExposureAssessment(double MeanBrightness, double ShadowFraction, double HighlightFraction, double Score)
{
    public const double ClippedAbove = 0.2;

    public bool IsUnderexposed => ShadowFraction > ClippedAbove;

    public bool IsOverexposed => HighlightFraction > ClippedAbove;
}
