/*
 * Action states; UndoService acts only on Done records and sets them to Undone.
 */
namespace Tordavan.Core.Model;

public enum ActionStatus
{
    Pending = 0,
    Done = 1,
    Failed = 2,
    Undone = 3,
}
