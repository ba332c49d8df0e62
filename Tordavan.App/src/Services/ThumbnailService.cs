using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using Tordavan.Core.Imaging;

namespace Tordavan.App.Services;

/// <summary>
/// Decodes tile previews off the UI thread through the core's <see cref="ThumbnailDecoder"/> and keeps them,
/// so every view of one file shares one bitmap. Callers never dispose what it hands out.
/// </summary>
public sealed class ThumbnailService
{
    private readonly ConcurrentDictionary<(string Path, int Orientation, int MaxEdge), Task<Bitmap?>> _cache = new();

    public async Task<Bitmap?> GetAsync(string path, int orientation, int maxEdge, CancellationToken cancellationToken)
    {
        var key = (path, orientation, maxEdge);
        var task = _cache.GetOrAdd(key, k => Task.Run(() => Decode(k.Path, k.MaxEdge, k.Orientation)));
        var bitmap = await task.WaitAsync(cancellationToken);
        // A failed decode is not kept, so a later call tries again.
        if (bitmap is null) _cache.TryRemove(key, out _);
        return bitmap;
    }

    private static Bitmap? Decode(string path, int maxEdge, int orientation)
    {
        ThumbnailPixels? pixels;
        try
        {
            pixels = ThumbnailDecoder.Decode(path, maxEdge, orientation);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
        return pixels is null ? null : InspectionImageService.ToBitmap(pixels);
    }
}
