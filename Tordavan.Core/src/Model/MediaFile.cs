using Tordavan.Core.Vision;

namespace Tordavan.Core.Model;

/// <summary>
/// One analysed file of the library, as the pipeline fills it and the repository stores it.
/// </summary>
public sealed class MediaFile
{
    public long Id { get; set; }
    public string Path { get; set; } = "";
    public string FileName => System.IO.Path.GetFileName(Path);
    public string? Directory => System.IO.Path.GetDirectoryName(Path);
    public long SizeBytes { get; set; }
    /// <summary>UTC; compared by ticks with the stored mtime.</summary>
    public DateTime ModifiedUtc { get; set; }
    public MediaFormat Format { get; set; }
    public AnalysisStage Stage { get; set; }
    public MediaFlags Flags { get; set; }
    public bool Has(MediaFlags flag) => (Flags & flag) == flag;

    public int Width { get; set; }
    public int Height { get; set; }
    public long Pixels => (long)Width * Height;

    public DateTime? TakenAt { get; set; }
    public string? CameraMake { get; set; }
    public string? CameraModel { get; set; }
    /// <summary>EXIF orientation 1-8; 1 is upright.</summary>
    public int Orientation { get; set; } = 1;
    public ShotData Shot { get; set; } = new(null, null, null, null, null);
    /// <summary>Whether the shot values were read, found or not.</summary>
    public bool ShotDataRead { get; set; }

    public byte[]? Sha256 { get; set; }
    public ulong? PHash { get; set; }
    public double? BlurScore { get; set; }
    public double? ExposureScore { get; set; }
    public double? QualityScore { get; set; }

    /// <summary>Null = not analysed, 0 = none found.</summary>
    public int? Faces { get; set; }
    public int? EyesClosed { get; set; }
    public float? EyeScore { get; set; }
    /// <summary>Transient: written with the file, then released.</summary>
    public IReadOnlyList<DetectedSubject>? Subjects { get; set; }

    public bool IsFavorite { get; set; }
    /// <summary>When a person chose this file as its group's keeper; null for none.</summary>
    public DateTime? KeeperChosenUtc { get; set; }
}
