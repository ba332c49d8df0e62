/*
 * Bit flags, each a distinct power of two, so one value can combine several; None is zero.
 */
namespace Tordavan.Core.Model;

[Flags]
public enum MediaFlags
{
    None = 0,
    Screenshot = 1,
    NoExif = 2,
    HasEmbeddedThumbnail = 4,
    Blurry = 8,
    Underexposed = 16,
    Overexposed = 32,
    DecodeFailed = 64,
    FormatUnsupported = 128,
    OnNetworkVolume = 256,
    RawSidecar = 512,
    HasFaces = 1024,
    EyesClosed = 2048,
}
