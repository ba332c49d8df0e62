namespace Tordavan.Core.Imaging;

public static partial class PerceptualHash
{
    /// <summary>
    /// The hash of a row-major gray plane: reduced to <see cref="WorkingEdge"/> (short edge kept at
    /// <see cref="MinShortEdge"/> where the source allows), resampled to 32×32, DCT, and one bit per
    /// coefficient of the low 8×8 block that lies above the block's median.
    /// </summary>
    public static ulong Compute(byte[] gray, int width, int height)
    {
        if (width <= 0 || height <= 0 || gray.Length < width * height) return 0;

        int longEdge = Math.Max(width, height), shortEdge = Math.Min(width, height);
        if (longEdge > WorkingEdge)
        {
            var scale = Math.Max((double)WorkingEdge / longEdge, Math.Min(1.0, (double)MinShortEdge / shortEdge));
            if (scale < 1.0)
            {
                int w = Math.Max(1, (int)Math.Round(width * scale)), h = Math.Max(1, (int)Math.Round(height * scale));
                gray = GrayOps.Resample(gray, width, height, w, h);
                (width, height) = (w, h);
            }
        }
        var grid = GrayOps.Resample(gray, width, height, Grid, Grid);

        // Separable DCT, low rows only: rows[v, x] = sum over y of f(x, y)·cos(v, y).
        var rows = new float[Low * Grid];
        for (int v = 0; v < Low; v++)
            for (int x = 0; x < Grid; x++)
            {
                float sum = 0;
                for (int y = 0; y < Grid; y++) sum += grid[y * Grid + x] * CosTable[v * Grid + y];
                rows[v * Grid + x] = sum;
            }

        var block = new float[Low * Low];
        for (int v = 0; v < Low; v++)
            for (int u = 0; u < Low; u++)
            {
                float sum = 0;
                for (int x = 0; x < Grid; x++) sum += rows[v * Grid + x] * CosTable[u * Grid + x];
                block[v * Low + u] = Alpha[u] * Alpha[v] * sum;
            }

        var sorted = (float[])block.Clone();
        Array.Sort(sorted);
        var median = (sorted[block.Length / 2 - 1] + sorted[block.Length / 2]) / 2f;

        ulong hash = 0;
        for (int i = 0; i < block.Length; i++)
            if (block[i] > median) hash |= 1UL << i;
        return hash;
    }
}
