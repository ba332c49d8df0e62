using System.Numerics;
using Tordavan.Core.Abstractions;

namespace Tordavan.Core.Imaging;

/// <summary>
/// 64-bit perceptual hash (DCT of a 32×32 gray resample, low 8×8 block); popcount of an
/// XOR against another hash gives a cheap near-duplicate distance.
/// </summary>
public static partial class PerceptualHash
{
    public const int Grid = 32;
    public const int Low = 8;

    /// <summary>Longest edge the hash's input is normalized down to before downsampling (only ever reduces).</summary>
    public const int WorkingEdge = 160;

    /// <summary>
    /// Shortest edge the hash's input may be.
    /// </summary>
    public const int MinShortEdge = Grid * 3;

    /// <summary>cos((2x+1)·u·π/64) for u,x ∈ 0..31, row-major [u][x].</summary>
    private static readonly float[] CosTable = BuildCosTable();

    /// <summary>DCT alpha: sqrt(1/32) for u==0, sqrt(2/32) otherwise.</summary>
    private static readonly float[] Alpha = BuildAlpha();

    private static float[] BuildCosTable()
    {
        var t = new float[Grid * Grid];
        for (int u = 0; u < Grid; u++)
            for (int x = 0; x < Grid; x++)
                t[u * Grid + x] = MathF.Cos((2 * x + 1) * u * MathF.PI / 64f);
        return t;
    }

    private static float[] BuildAlpha()
    {
        var a = new float[Grid];
        // The DC term gets the smaller weight so the transform is orthonormal.
        a[0] = MathF.Sqrt(1f / Grid);
        for (int u = 1; u < Grid; u++)
            a[u] = MathF.Sqrt(2f / Grid);
        return a;
    }

    public static ulong Compute(GrayImage image) => Compute(image.Pixels, image.Width, image.Height);

    /// <summary>Hamming distance between two hashes.</summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);
}
