using Tordavan.Core.Localization;
using Tordavan.Core.Grouping;

namespace Tordavan.App.ViewModels;

/// <summary>
/// Comparison defaults to Unknown, so both flags stay false.
/// </summary>
public sealed record DetailRow(string Label, string Value, MetricComparison Comparison = MetricComparison.Unknown)
{
    public bool IsBetter => Comparison == MetricComparison.Better;
    public bool IsWorse => Comparison == MetricComparison.Worse;
    /// <summary>
    /// Any other comparison, including Unknown, gives an empty tooltip.
    /// </summary>
    public string ComparisonTip => Comparison switch
    {
        MetricComparison.Better => Strings.BetterThanBest,
        MetricComparison.Worse => Strings.WorseThanBest,
        _ => string.Empty
    };
}
