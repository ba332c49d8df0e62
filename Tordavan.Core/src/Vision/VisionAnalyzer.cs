using Tordavan.Core.Abstractions;

namespace Tordavan.Core.Vision;

/// <summary>
/// Finds faces and closed eyes in the colour copy of a decoded picture. No inference runtime ships
/// with the program, so it runs through <see cref="NullFaceDetector"/> and
/// <see cref="NullEyeStateDetector"/>; while the face detector is unavailable nothing is measured.
/// </summary>
public sealed class VisionAnalyzer : IDisposable
{
    private const float MinFaceScore = 0.5f;

    private readonly IFaceDetector _faces;
    private readonly IEyeStateDetector _eyes;
    private readonly float _eyesClosedAbove;
    private readonly bool _ignoreCoveredEyes;

    private VisionAnalyzer(IFaceDetector faces, IEyeStateDetector eyes, float eyesClosedAbove, bool ignoreCoveredEyes)
    {
        _faces = faces;
        _eyes = eyes;
        _eyesClosedAbove = eyesClosedAbove;
        _ignoreCoveredEyes = ignoreCoveredEyes;
    }

    /// <summary>
    /// Built around the Null detectors whatever <paramref name="models"/> holds: there is no runtime
    /// to load a model file with.
    /// </summary>
    public static VisionAnalyzer? TryCreate(VisionModels models, int inferencePasses, float eyesClosedAbove, bool ignoreCoveredEyes)
        => new(new NullFaceDetector(), new NullEyeStateDetector(), eyesClosedAbove, ignoreCoveredEyes);

    /// <summary>Null when the picture has no colour copy or the face detector is not available: "not measured".</summary>
    public VisionResult? Analyze(GrayImage image)
    {
        if (!_faces.IsAvailable || image.Bgra is not { } bgra) return null;

        var faces = _faces.Detect(image.BgraWidth, image.BgraHeight, bgra, MinFaceScore);
        int closed = 0;
        float maxScore = 0;
        var subjects = new List<DetectedSubject>(faces.Count);
        foreach (var face in faces)
        {
            float? eyeScore = _eyes.IsAvailable ? _eyes.Measure(image.BgraWidth, image.BgraHeight, bgra, face)?.Closed : null;
            bool covered = EyeCover.Measure(image.BgraWidth, image.BgraHeight, bgra,
                face.X, face.Y, face.W, face.H, face.LeftEye, face.RightEye) is < EyeCover.CoveredBelow;
            subjects.Add(new DetectedSubject(DetectedSubject.FaceLabel, face.Score, face.X, face.Y, face.W, face.H, eyeScore, covered));
            if (eyeScore is not { } score) continue;
            maxScore = Math.Max(maxScore, score);
            // The same rule as MediaRepository.ReapplyEyeThreshold, so a later threshold agrees with the scan.
            if (score > _eyesClosedAbove && !(_ignoreCoveredEyes && covered)) closed++;
        }
        return new VisionResult(faces.Count, closed, maxScore, subjects);
    }

    public void Dispose()
    {
        _faces.Dispose();
        _eyes.Dispose();
    }
}
