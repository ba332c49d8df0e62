/*
 * Contract for format decoders: they report dimensions and produce a GrayImage from edge limits,
 * an orientation and an embedded-thumbnail switch.
 */
using Tordavan.Core.Model;

namespace Tordavan.Core.Abstractions;

public interface IImageDecoder
{
    bool CanDecode(MediaFormat format);

    ImageDimensions ReadDimensions(string path);

    GrayImage DecodeGray(string path, int maxEdge, int minShortEdge, int orientation, bool allowEmbeddedThumbnail);
}
