namespace Tordavan.Core.Vision;

/// <summary>Where the face and eye models would lie: the "Models" folder beside the program.</summary>
public sealed class VisionModels
{
    public const string FaceModelName = "face-detector.onnx";
    public const string EyeModelName = "eye-state.onnx";

    public required string Folder { get; init; }

    public static VisionModels FromApplicationFolder() => new() { Folder = Path.Combine(AppContext.BaseDirectory, "Models") };

    /// <summary>The first model file that is not there, or null when both are.</summary>
    public string? MissingFile => new[] { FaceModelName, EyeModelName }.FirstOrDefault(name => !File.Exists(Path.Combine(Folder, name)));
}
