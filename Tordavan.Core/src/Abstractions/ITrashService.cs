/*
 * Contract for a platform trash: per-path availability and moving a file into it.
 */
namespace Tordavan.Core.Abstractions;

public interface ITrashService
{
    string PlatformName { get; }

    bool IsAvailableFor(string path);

    string MoveToTrash(string path);
}
