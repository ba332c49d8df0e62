namespace Tordavan.Core.Vision;

/// <summary>A face box in pixels of the analysed image, with its eye points where the detector gives them.</summary>
public sealed record DetectedFace(float X, float Y, float W, float H, float Score, (float X, float Y)? LeftEye, (float X, float Y)? RightEye);
