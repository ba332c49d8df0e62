namespace Tordavan.Core.Vision;

/// <summary>
/// Scores how open a face's eyes are. Like <see cref="IFaceDetector"/>, the
/// interface lets the measuring method be swapped.
/// </summary>
public interface IEyeStateDetector : IDisposable
{
	/// <summary>Whether detection is ready to run.</summary>
	bool IsAvailable { get; }

	/// <summary>Display name of the loaded measure, or empty when unavailable.</summary>
	string ModelName { get; }

	/// <summary>
	/// Measures both eyes of a detected face in a BGRA8888 pixel buffer.
	/// </summary>
	EyeOpenness Measure(int width, int height, ReadOnlySpan<byte> bgra, DetectedFace face);
}
