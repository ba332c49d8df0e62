using Tordavan.Core.Model;

namespace Tordavan.Core.Grouping;

/// <summary>
/// Quality from the measured values: sharpness (Laplacian variance), exposure and, within a group,
/// resolution; closed eyes cost a quarter. Scores run from 0 to 1.
/// </summary>
public static class QualityScorer
{
    /// <summary>Below this Laplacian variance a picture is shaky (<see cref="QualityWords.Sharpness"/>).</summary>
    public const double BlurryBelow = 60;

    /// <summary>From this Laplacian variance on a picture counts as fully sharp.</summary>
    public const double SharpFrom = 400;

    private const double EyesClosedPenalty = 0.25;

    public static bool IsBlurry(MediaFile file) => file.BlurScore is < BlurryBelow;

    /// <summary>The file judged alone; an unmeasured value counts as middling.</summary>
    public static double Score(MediaFile file)
    {
        double sharp = file.BlurScore is { } blur ? Math.Min(1, blur / SharpFrom) : 0.5;
        return Finish(0.65 * sharp + 0.35 * (file.ExposureScore ?? 0.5), file);
    }

    /// <summary>The file judged against its group's sharpest blur and largest pixel count.</summary>
    public static double RelativeScore(MediaFile file, double maxBlur, long maxPixels)
    {
        double sharp = maxBlur > 0 ? Math.Min(1, (file.BlurScore ?? 0) / maxBlur) : 0.5;
        double resolution = maxPixels > 0 ? Math.Min(1, (double)file.Pixels / maxPixels) : 1;
        return Finish(0.45 * sharp + 0.2 * (file.ExposureScore ?? 0.5) + 0.35 * resolution, file);
    }

    private static double Finish(double score, MediaFile file)
        => Math.Clamp(file.Has(MediaFlags.EyesClosed) ? score - EyesClosedPenalty : score, 0, 1);
}
