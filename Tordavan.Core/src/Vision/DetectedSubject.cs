namespace Tordavan.Core.Vision;

/// <summary>
/// One thing found in a picture: what it is, how sure, and where (pixels of the analysed image).
/// For a face, <paramref name="EyeScore"/> is its eyes-closed score and <paramref name="EyesCovered"/>
/// says the eyes were hidden, so a later threshold can re-judge it without a new scan.
/// </summary>
public sealed record DetectedSubject(string Label, float Score, float X, float Y, float Width, float Height,
    float? EyeScore = null, bool EyesCovered = false)
{
    /// <summary>The label a face carries.</summary>
    public const string FaceLabel = "face";
}
