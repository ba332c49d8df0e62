namespace Tordavan.Core.Vision;

/// <summary>
/// One thing found in a picture: what it is, how sure, and where (pixels of the analysed image).
/// </summary>
public sealed record DetectedSubject(string Label, float Score, float X, float Y, float Width, float Height);
