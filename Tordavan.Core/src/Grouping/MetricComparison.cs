/*
 * The result of comparing a metric, with Unknown at zero as the default value.
 */
namespace Tordavan.Core.Grouping;

public enum MetricComparison
{
    Unknown = 0,
    Same = 1,
    Better = 2,
    Worse = 3,
}
