/*
 * Contract for turning a GrayImage into a float vector; EmbedAsync may return null.
 */
namespace Tordavan.Core.Abstractions;

public interface IEmbeddingProvider
{
    bool IsAvailable { get; }

    int Dimensions { get; }

    string ModelName { get; }

    ValueTask<float[]?> EmbedAsync(GrayImage image, CancellationToken ct);
}
