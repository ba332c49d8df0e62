using System.Runtime.InteropServices;
using Tordavan.Core.Abstractions;

namespace Tordavan.Core.Platform;

/// <summary>The trash of a system this program has no trash for: it reports itself unavailable.</summary>
public sealed class UnavailableTrash : ITrashService
{
    public string PlatformName => RuntimeInformation.OSDescription;

    public bool IsAvailableFor(string path) => false;

    public string MoveToTrash(string path) => throw new TrashUnavailableException(path, PlatformName);
}
