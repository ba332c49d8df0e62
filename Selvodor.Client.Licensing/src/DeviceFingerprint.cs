using System.Security.Cryptography;
using System.Text;

namespace Selvodor.Client.Licensing;

/// <summary>
/// The device's identifier: a hash of the system's machine id, or, where none can be had, of a random id
/// kept in the fallback file (<c>geraet.id</c>).
/// </summary>
public static class DeviceFingerprint
{
    public static string Resolve(string fallbackPath)
    {
        var id = MachineId() ?? FallbackId(fallbackPath);
        // Hashed so that the raw machine id never leaves the device.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("Selvodor.Client.Licensing:" + id)))[..32];
    }

    private static string? MachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }
            catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (LicenseFiles.Read(path)?.Trim() is { Length: > 0 } id)
            {
                return id;
            }
        }

        return null;
    }

    private static string FallbackId(string fallbackPath)
    {
        if (LicenseFiles.Read(fallbackPath)?.Trim() is { Length: > 0 } kept)
        {
            return kept;
        }

        var id = Guid.NewGuid().ToString("N");
        LicenseFiles.Write(fallbackPath, id);
        return id;
    }
}
