namespace Tordavan.Core.Abstractions;

/// <summary>Pixel size of an image as stored, before any EXIF rotation.</summary>
public sealed record ImageDimensions(int Width, int Height);
