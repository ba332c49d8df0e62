using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Tordavan.Core.Localization;
using Tordavan.Core.Grouping;
using System;

namespace Tordavan.App.ViewModels;

/// <summary>
/// Comparison defaults to None, so both flags stay false.
/// </summary>
public sealed record DetailRow(string Label, string Value, MetricComparison Comparison = MetricComparison.None)
{
    public bool IsBetter => Comparison == MetricComparison.Greener;
    public bool IsWorse => Comparison == MetricComparison.Worse;
    /// <summary>
    /// Any other comparison, including None, gives an empty tooltip.
    /// </summary>
    public string ComparisonTip => Comparison switch
    {
        MetricComparison.Greener => Strings.BetterThanBest,
        MetricComparison.Worse => Strings.WorseThanBest,
        _ => string.Empty
    };
}
