using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Tordavan.Core.Imaging;

namespace Tordavan.App.Services;

/// <summary>Decodes photos at the size the compare and triage windows look at them.</summary>
public sealed class InspectionImageService
{
    /// <summary>
    /// The photo, upright, with its long edge at most <paramref name="edge"/>; null when it cannot be
    /// decoded or the request was cancelled (the callers check their token after the await).
    /// </summary>
    public async Task<Bitmap?> GetAsync(string path, int orientation, int edge, CancellationToken cancellationToken)
    {
        try
        {
            var pixels = await Task.Run(() => ThumbnailDecoder.Decode(path, edge, orientation), cancellationToken);
            return pixels is null || cancellationToken.IsCancellationRequested ? null : ToBitmap(pixels);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    internal static Bitmap ToBitmap(ThumbnailPixels pixels)
    {
        var handle = GCHandle.Alloc(pixels.Bgra, GCHandleType.Pinned);
        try
        {
            // The decoder writes premultiplied BGRA rows without padding.
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, handle.AddrOfPinnedObject(),
                new PixelSize(pixels.Width, pixels.Height), new Vector(96, 96), pixels.Width * 4);
        }
        finally
        {
            handle.Free();
        }
    }
}
