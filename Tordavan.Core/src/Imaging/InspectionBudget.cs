namespace Tordavan.Core.Imaging;

/// <summary>
/// Caps the working size of full-quality decodes so that all simultaneously shown panes
/// fit a pixel budget, keyed to what the user is actually looking at.
/// </summary>
public static class InspectionBudget
{
    /// <summary>
    /// Shared by all panes at once; with four panes each gets 12 million pixels.
    /// </summary>
    public const long DefaultPixelBudget = 48_000_000;
    public const int MaxPanes = 4;
    public const int MinEdge = 640;
    /// <summary>×1.4 above on-screen, then a ×1.4 fit ladder — caps decode waste at ≤1.4× past 1:1.</summary>
    public const double Headroom = 1.4;
    public const double StepRatio = 1.4;

    /// <summary>
    /// Longest-edge working size for <paramref name="paneCount"/> simultaneous panes at
    /// <paramref name="magnification"/>, capped by the image's own dimensions and
    /// <see cref="MaxEdgeFor"/>'s budget cap.
    /// </summary>
    public static int EdgeForDisplay(int width, int height, int paneCount, double magnification)
        => EdgeForOnScreen(width, height, paneCount, magnification * Math.Max(width, height));

    public static int EdgeForOnScreen(int width, int height, int paneCount, double onScreenLongEdge)
    {
        int longEdge = Math.Max(width, height);
        if (longEdge <= 0)
        {
            // Dimensions not known yet get a fixed fallback edge instead of a division by a zero
            // size.
            return 2048;
        }

        // Worked example: 1000 px on screen needs a 1400 px edge; the ladder goes 640, 896, 1255,
        // 1757, so 1757 is chosen unless hi is lower.
        int need = (int)Math.Ceiling(Math.Max(1.0, onScreenLongEdge) * Headroom);
        int hi = Math.Min(longEdge, MaxEdgeFor(width, height, paneCount));
        int step = MinEdge;
        // Snapping to fixed ladder steps means small zoom changes usually land on the same edge,
        // so a decode can be reused.
        while (step < need && step < hi)
        {
            step = (int)Math.Ceiling(step * StepRatio);
        }

        // The ladder can overshoot hi by one step, so the result is clamped to the image and the
        // budget.
        return Math.Min(step, hi);
    }

    /// <summary>
    /// The largest working longest edge (at least <see cref="MinEdge"/>) such that an
    /// aspect-preserving resample fits <paramref name="paneCount"/> simultaneous decodes under
    /// <paramref name="pixelBudget"/>.
    /// </summary>
    public static int MaxEdgeFor(int width, int height, int paneCount, long pixelBudget = DefaultPixelBudget)
    {
        int longEdge = Math.Max(width, height);
        if (longEdge <= 0)
        {
            return 2048;
        }

        // A paneCount of zero or less is treated as one pane.
        long perPaneCap = pixelBudget / Math.Max(1, paneCount);
        long pixels = (long)width * height;
        if (pixels <= perPaneCap)
        {
            return longEdge;
        }

        // Area scales with the square of the edge, hence the square root; 6000×4000 with a 12M cap
        // scales by √0.5, giving an edge of about 4243.
        double scale = Math.Sqrt(perPaneCap / (double)pixels);
        // MinEdge takes precedence over the budget, so a huge image with many panes can exceed its
        // share.
        return Math.Max(MinEdge, (int)Math.Round(longEdge * scale));
    }
}
