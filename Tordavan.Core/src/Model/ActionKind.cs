/*
 * Kinds numbered from one; undo skips Export and restores the database path for Relocate.
 */
namespace Tordavan.Core.Model;

public enum ActionKind
{
    Trash = 1,
    Quarantine = 2,
    Export = 3,
    Relocate = 4,
}
