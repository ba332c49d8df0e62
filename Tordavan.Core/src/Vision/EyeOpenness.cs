namespace Tordavan.Core.Vision;

/// <summary>How likely each eye of a face is closed, 0 (open) to 1 (closed).</summary>
public sealed record EyeOpenness(float LeftClosed, float RightClosed)
{
    /// <summary>The more closed eye counts.</summary>
    public float Closed => Math.Max(LeftClosed, RightClosed);
}
