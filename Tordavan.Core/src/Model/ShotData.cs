namespace Tordavan.Core.Model;

/// <summary>
/// The exposure values of a shot as EXIF gives them; null where the file has none.
/// </summary>
public sealed record ShotData(double? Aperture, double? ExposureSeconds, int? Iso, double? FocalLength, double? FocalLength35);
