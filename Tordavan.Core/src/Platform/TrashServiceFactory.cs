using Tordavan.Core.Abstractions;

namespace Tordavan.Core.Platform;

/// <summary>The trash of the running system: the freedesktop trash on Linux, none elsewhere.</summary>
public static class TrashServiceFactory
{
    public static ITrashService Create()
        => OperatingSystem.IsLinux() ? new FreedesktopTrash() : new UnavailableTrash();
}
