namespace Tordavan.Core.Vision;

/// <summary>
/// Finds faces in an image. The interface keeps everything downstream on a
/// <see cref="DetectedFace"/> result, so the detection method can be swapped
/// without touching it.
/// </summary>
public interface IFaceDetector : IDisposable
{
	/// <summary>Whether a model is loaded and ready.</summary>
	bool IsAvailable { get; }

	/// <summary>Display name of the loaded model, or empty when unavailable.</summary>
	string ModelName { get; }

	/// <summary>
	/// Detects faces in a BGRA8888 pixel buffer (stride width*4), keeping those
	/// scoring at least <paramref name="minScore"/>.
	/// </summary>
	IReadOnlyList<DetectedFace> Detect(int width, int height, ReadOnlySpan<byte> bgra, float minScore);
}
