/*
 * Three metric styles, Words, Numbers or Both, numbered from zero.
 */
namespace Tordavan.Core.Grouping;

public enum MetricStyle
{
    Words = 0,
    Numbers = 1,
    Both = 2,
}
