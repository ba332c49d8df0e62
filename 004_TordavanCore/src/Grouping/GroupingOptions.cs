namespace Tordavan.Core.Grouping;

/// <summary>
/// Thresholds for grouping, filled from the settings.
/// </summary>
public sealed class GroupingOptions
{
}
