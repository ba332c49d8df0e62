namespace Tordavan.Core.Platform;

/// <summary>
/// Which volume a path lies on, and whether it is a network share.
/// </summary>
public static class VolumeInfo
{
    /// <summary>A key shared by all paths on one volume: its mount point or drive root.</summary>
    public static string VolumeKeyOf(string path)
    {
        string full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
            return (Path.GetPathRoot(full) ?? full).ToUpperInvariant();
        // The longest mount point that holds the path.
        string best = Path.GetPathRoot(full) ?? "/";
        foreach (var drive in Drives())
        {
            string root = drive.Name;
            if (root.Length > best.Length && IsUnder(full, root)) best = root;
        }
        return best;
    }

    public static bool SpansVolumes(IEnumerable<string> paths)
        => paths.Select(VolumeKeyOf).Distinct(StringComparer.Ordinal).Skip(1).Any();

    public static bool IsNetworkPath(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return true;
        string key = VolumeKeyOf(path);
        return Drives().Any(d => string.Equals(d.Name, key, PathComparers.IdentityComparison) && IsNetwork(d));
    }

    private static bool IsNetwork(DriveInfo drive)
    {
        try
        {
            return drive.DriveType == DriveType.Network
                   || drive.DriveFormat is "nfs" or "nfs4" or "cifs" or "smb2" or "smbfs" or "fuse.sshfs";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool IsUnder(string path, string root)
    {
        string trimmed = Path.TrimEndingDirectorySeparator(root);
        return path.StartsWith(trimmed, PathComparers.IdentityComparison)
               && (path.Length == trimmed.Length || trimmed.Length == 0 || path[trimmed.Length] == Path.DirectorySeparatorChar
                   || trimmed == "/");
    }

    private static DriveInfo[] Drives()
    {
        try
        {
            return DriveInfo.GetDrives();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
