using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Tordavan.Core.Abstractions;

namespace Tordavan.Core.Platform;

/// <summary>
/// The freedesktop.org trash (Trash specification 1.0): the file goes to <c>files/</c>, a
/// <c>.trashinfo</c> of the same name to <c>info/</c>. Files on the home trash's volume use
/// <c>$XDG_DATA_HOME/Trash</c>; files on other volumes use <c>$topdir/.Trash/$uid</c> or
/// <c>$topdir/.Trash-$uid</c>. A file is never copied across volumes.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class FreedesktopTrash : ITrashService
{
    const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    public string PlatformName => "freedesktop";

    public bool IsAvailableFor(string path) => TrashFor(Path.GetFullPath(path), create: false) is not null;

    /// <summary>Returns where the file now lies inside the trash's <c>files/</c>.</summary>
    public string MoveToTrash(string path)
    {
        var full = Path.GetFullPath(path);
        var (trash, topdir) = TrashFor(full, create: true)
            ?? throw new TrashUnavailableException(path, TopdirTrash(MountOf(full)));
        var files = Directory.CreateDirectory(Path.Combine(trash, "files"), Private).FullName;
        var info = Directory.CreateDirectory(Path.Combine(trash, "info"), Private).FullName;

        // Home trash: absolute path; a top directory trash: relative to its top directory.
        var recorded = topdir is null ? full : Path.GetRelativePath(topdir, full);
        var content = "[Trash Info]\nPath=" + Uri.EscapeDataString(recorded).Replace("%2F", "/", StringComparison.Ordinal)
            + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n";

        var name = Path.GetFileName(full);
        for (var n = 1; ; n++)
        {
            var candidate = n == 1 ? name : Path.GetFileNameWithoutExtension(name) + "." + n + Path.GetExtension(name);
            var infoPath = Path.Combine(info, candidate + ".trashinfo");
            var target = Path.Combine(files, candidate);
            try
            {
                // The info file is made first and exclusively: it reserves the name.
                using (var stream = new FileStream(infoPath, FileMode.CreateNew, FileAccess.Write))
                {
                    stream.Write(Encoding.UTF8.GetBytes(content));
                }
            }
            catch (IOException) when (File.Exists(infoPath))
            {
                continue;
            }

            if (File.Exists(target) || Directory.Exists(target))
            {
                File.Delete(infoPath);
                continue;
            }

            try
            {
                File.Move(full, target, overwrite: false);
            }
            catch
            {
                File.Delete(infoPath);
                throw;
            }
            return target;
        }
    }

    /// <summary>Drops the <c>.trashinfo</c> of a file that was taken back out of <c>files/</c>.</summary>
    public static void ForgetInfo(string trashedPath)
    {
        var files = Path.GetDirectoryName(trashedPath);
        if (files is null || Path.GetFileName(files) != "files")
        {
            return;
        }
        var info = Path.Combine(Path.GetDirectoryName(files)!, "info", Path.GetFileName(trashedPath) + ".trashinfo");
        if (File.Exists(info))
        {
            File.Delete(info);
        }
    }

    /// <summary>$XDG_DATA_HOME/Trash, defaulting to ~/.local/share/Trash.</summary>
    public static string HomeTrash()
    {
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(dataHome) || !Path.IsPathRooted(dataHome))
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            dataHome = Path.Combine(home, ".local", "share");
        }
        return Path.Combine(dataHome, "Trash");
    }

    /// <summary>The trash for a file and, for a top directory trash, its top directory; null when none.</summary>
    static (string Trash, string? Topdir)? TrashFor(string full, bool create)
    {
        var home = HomeTrash();
        var mount = MountOf(full);
        if (string.Equals(MountOf(ExistingAncestor(home)), mount, StringComparison.Ordinal))
        {
            return (home, null);
        }

        // $topdir/.Trash/$uid: only under an administrator's .Trash that is sticky and no link.
        var shared = Path.Combine(mount, ".Trash");
        var info = new DirectoryInfo(shared);
        if (info.Exists && info.LinkTarget is null && info.UnixFileMode.HasFlag(UnixFileMode.StickyBit))
        {
            var own = Path.Combine(shared, Uid());
            if (Directory.Exists(own) || (create && TryCreate(own)) || (!create && Writable(shared)))
            {
                return (own, mount);
            }
        }

        var single = TopdirTrash(mount);
        if (Directory.Exists(single) || (create ? TryCreate(single) : Writable(mount)))
        {
            return (single, mount);
        }
        return null;
    }

    static string TopdirTrash(string mount) => Path.Combine(mount, ".Trash-" + Uid());

    static bool TryCreate(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir, Private);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    static string ExistingAncestor(string path)
    {
        var dir = path;
        while (!Directory.Exists(dir) && Path.GetDirectoryName(dir) is { } parent)
        {
            dir = parent;
        }
        return dir;
    }

    /// <summary>The mount point holding the path: the longest mount point that is a prefix of it.</summary>
    static string MountOf(string full)
    {
        var best = Path.GetPathRoot(full) ?? "/";
        foreach (var drive in DriveInfo.GetDrives())
        {
            var root = drive.RootDirectory.FullName;
            var prefix = root.EndsWith('/') ? root : root + "/";
            if ((full == root || full.StartsWith(prefix, StringComparison.Ordinal)) && root.Length > best.Length)
            {
                best = root;
            }
        }
        return best;
    }

    static string Uid() => getuid().ToString(CultureInfo.InvariantCulture);

    static bool Writable(string dir) => access(dir, 2) == 0;

    [DllImport("libc", SetLastError = true)]
    static extern uint getuid();

    [DllImport("libc", SetLastError = true)]
    static extern int access(string path, int mode);
}
