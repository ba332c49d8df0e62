namespace Tordavan.Core.Scanning;

/// <summary>
/// Why a candidate file was dropped before analysis.
/// </summary>
public enum SkipReason
{
    /// <summary>
    /// These first reasons are decided before any file content is read.
    /// </summary>
    UninterestingExtension,
    ExcludedByUser,
    TooSmall,
    Unreadable,

    /// <summary>Magic bytes don't match any image or video header.</summary>
    NotAnImage,

    /// <summary>The file holds video content.</summary>
    VideoContent,

    /// <summary>Hashing the file's content failed.</summary>
    HashFailed,
}
