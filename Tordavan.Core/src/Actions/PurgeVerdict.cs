/*
 * Five verdicts for a purge candidate, numbered explicitly from zero.
 */
namespace Tordavan.Core.Actions;

public enum PurgeVerdict
{
    Delete = 0,
    Missing = 1,
    Outside = 2,
    Link = 3,
    SizeChanged = 4,
}
