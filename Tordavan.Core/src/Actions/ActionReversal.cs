/*
 * Four reversal kinds, each pinned to an explicit integer value from zero.
 */
namespace Tordavan.Core.Actions;

public enum ActionReversal
{
    SystemTrash = 0,
    Manifest = 1,
    Permanent = 2,
    NothingTaken = 3,
}
