namespace Tordavan.Core.Abstractions;

/// <summary>Ersatz, wenn kein Modell geladen ist: liefert nie einen Vektor.</summary>
public sealed class NullEmbeddingProvider : IEmbeddingProvider
{
    /// <summary>
    /// Always unavailable with zero dimensions, so callers can test IsAvailable instead of checking
    /// for null.
    /// </summary>
    public bool IsAvailable => false;

    public int Dimensions => 0;

    public string ModelName => "(keines)";

    /// <summary>
    /// Completes synchronously without allocating a task.
    /// </summary>
    public ValueTask<float[]?> EmbedAsync(GrayImage image, CancellationToken ct) =>
        ValueTask.FromResult<float[]?>(null);
}
