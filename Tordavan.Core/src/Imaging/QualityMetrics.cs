using Tordavan.Core.Abstractions;

namespace Tordavan.Core.Imaging;

/// <summary>Image-quality scoring from a 512-px working image; all metrics take the shared grayscale.</summary>
public static class QualityMetrics
{
    public const int WorkingEdge = 512;
    public const int MinShortEdgeForSharpness = 320;

    /// <summary>Variance of the 4-neighbour Laplacian over the interior. 0 for tiny images.</summary>
    public static double LaplacianVariance(GrayImage image) => LaplacianVariance(image.Pixels, image.Width, image.Height);

    /// <summary>One pass accumulating the sum and the sum of squares instead of Welford: at 512 px per
    /// edge the cancellation error is far below anything that changes the score.</summary>
    public static double LaplacianVariance(byte[] gray, int w, int h)
    {
        // The stencil needs a neighbour on every side, giving (w-2)×(h-2) samples. Fewer than 3
        // rows or columns leaves none.
        if (w < 3 || h < 3)
        {
            return 0;
        }
        double sum = 0, sumSq = 0;
        long count = 0;
        for (var y = 1; y < h - 1; y++)
        {
            var row = y * w;
            var up = row - w;
            var down = row + w;
            for (var x = 1; x < w - 1; x++)
            {
                // The value ranges from -1020 to 1020. A flat region gives 0, so a uniform image
                // scores 0.
                int lap = gray[up + x] + gray[down + x] + gray[row + x - 1] + gray[row + x + 1] - 4 * gray[row + x];
                sum += lap;
                sumSq += (double)lap * lap;
                count++;
            }
        }
        if (count == 0)
        {
            return 0;
        }
        var mean = sum / count;
        // Rounding in sumSq/count − mean² can dip just below zero, hence the floor.
        return Math.Max(0, sumSq / count - mean * mean);
    }

    /// <summary>"Badly exposed" is about clipping, not mid-tones: a night or high-key shot is not a
    /// quality problem by itself, a pile-up at either end of the histogram is.</summary>
    public static ExposureAssessment Exposure(GrayImage image) => Exposure(image.Pixels);

    public static ExposureAssessment Exposure(byte[] gray)
    {
        if (gray.Length == 0)
        {
            return new ExposureAssessment(0, 0, 0, 0);
        }
        Span<int> histogram = stackalloc int[256];
        foreach (var v in gray)
        {
            histogram[v]++;
        }
        var n = gray.Length;
        long mean = 0;
        for (var v = 0; v < 256; v++)
        {
            // The sum is kept in long because 255 × more than about 8.4 million pixels would
            // overflow int.
            mean += (long)v * histogram[v];
        }
        double meanBrightness = (double)mean / n;
        // Values 0-5 count as crushed shadows and 250-255 as blown highlights.
        double shadow = (double)(histogram[0] + histogram[1] + histogram[2] + histogram[3] + histogram[4] + histogram[5]) / n;
        double highlight = (double)(histogram[250] + histogram[251] + histogram[252] + histogram[253] + histogram[254] + histogram[255]) / n;
        // The score is 1 at mean 128, 0.5 at 64 or 192, and 0 at mean 0.
        var meanScore = 1.0 - Math.Abs(meanBrightness - 128.0) / 128.0;
        // This reaches 0 once a third of the pixels are clipped. For example, 10% clipped gives
        // 0.7.
        var clippingScore = 1.0 - Math.Min(1.0, (shadow + highlight) * 3.0);
        return new ExposureAssessment(meanBrightness,
            shadow,
            highlight,
            Math.Clamp(meanScore * 0.5 + clippingScore * 0.5, 0, 1));
    }
}
