namespace Tordavan.Core.Vision
{
    /// <summary>
    /// Kein Augenstatus-Erkenner angebunden. Meldet sich als nicht verfuegbar
    /// und liefert keinen Messwert.
    /// </summary>
    public sealed class NullEyeStateDetector : IEyeStateDetector
    {
        /// <summary>
        /// Callers can check this flag before relying on a measurement.
        /// </summary>
        public bool IsAvailable => false;
        public string ModelName => "(keines)";

        /// <summary>
        /// Always null, so no eye state is ever reported whatever the image or face.
        /// </summary>
        public EyeOpenness? Measure(
            int width,
            int height,
            ReadOnlySpan<byte> bgra,
            DetectedFace face) => null;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Kein Gesichtserkenner angebunden. Meldet sich als nicht verfuegbar
    /// und findet keine Gesichter.
    /// </summary>
    public sealed class NullFaceDetector : IFaceDetector
    {
        public bool IsAvailable => false;
        public string ModelName => "(keines)";

        /// <summary>
        /// Returns the shared empty array, so every call allocates nothing and yields no faces.
        /// </summary>
        public IReadOnlyList<DetectedFace> Detect(
            int width,
            int height,
            ReadOnlySpan<byte> bgra,
            float minScore) => Array.Empty<DetectedFace>();

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
