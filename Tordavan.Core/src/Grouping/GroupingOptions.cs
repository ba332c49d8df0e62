namespace Tordavan.Core.Grouping;

/// <summary>
/// Thresholds for grouping, filled from the settings.
/// </summary>
public sealed class GroupingOptions
{
    /// <summary>Largest perceptual-hash distance, in bits of 64, at which two pictures look alike.</summary>
    public int VisualThreshold { get; init; } = 8;

    /// <summary>Longest gap between two shots of one camera in a burst; zero or less finds no bursts.</summary>
    public TimeSpan BurstGap { get; init; } = TimeSpan.FromSeconds(2);
}
