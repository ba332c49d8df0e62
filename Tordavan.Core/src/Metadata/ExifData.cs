using Tordavan.Core.Model;

namespace Tordavan.Core.Metadata;

/// <summary>What <see cref="ExifReader"/> found in a file; the empty defaults where it found nothing.</summary>
public sealed class ExifData
{
    public static readonly ExifData None = new();

    public bool HasExif { get; init; }

    /// <summary>Stored pixel size as EXIF states it; 0 when absent.</summary>
    public int Width { get; init; }
    public int Height { get; init; }

    public DateTime? TakenAt { get; init; }
    public string? CameraMake { get; init; }
    public string? CameraModel { get; init; }

    /// <summary>EXIF orientation 1-8; 1 when absent.</summary>
    public int Orientation { get; init; } = 1;

    public ShotData Shot { get; init; } = new(null, null, null, null, null);
}
