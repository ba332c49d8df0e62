using System.Globalization;

namespace Tordavan.Core.Storage;

/// <summary>
/// <para>Known libraries + which one is current. The current path also lives in
/// the settings table so it rides along if the global store itself is moved </para>
/// <para>later.</para> 
/// </summary>
public sealed class LibraryRegistry
{
    private readonly GlobalStore _store;
    private const string CurrentKey = "global.current_library";

    public LibraryRegistry(GlobalStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Lower-casing makes paths that differ only in case count as one library where the file
    /// system ignores case; elsewhere such paths are different libraries and keep their case.
    /// </summary>
    public static string Normalize(string path)
        => PathComparers.IdentityComparison == StringComparison.Ordinal
            ? Path.GetFullPath(path)
            : Path.GetFullPath(path).ToLowerInvariant();

    public static string DefaultLabel(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // A path ending in a separator has no file name, so the whole path becomes the label.
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>Register (or re-open) a library; returns its id.</summary>
    public long Register(string path, string? label = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        using var cmd = _store.Connection.CreateCommand();
        // Upsert on normalized path; re-opening clears forgotten_utc.
        cmd.CommandText =
            @"INSERT INTO library(path, label, created_utc, last_opened_utc)
VALUES($p, $l, $t, $t)
ON CONFLICT(path) DO UPDATE SET
    last_opened_utc = excluded.last_opened_utc,
    forgotten_utc   = NULL
RETURNING id;";
        // The stored key is the normalized full path, so "C:\Photos" and "c:\photos\..\Photos"
        // match the same row on Windows. IdOf must normalize the same way or its lookups miss.
        cmd.Parameters.AddWithValue("$p", Normalize(full));
        // The label only applies on first insert. A conflict keeps the existing label even when
        // one is passed, so use Rename to change it.
        cmd.Parameters.AddWithValue("$l", label ?? DefaultLabel(full));
        // Times are stored as DateTime ticks, and All rebuilds them as UTC DateTime values.
        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.Ticks);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
    }

    public long? IdOf(string path)
    {
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "SELECT id FROM library WHERE path = $p;";
        cmd.Parameters.AddWithValue("$p", Normalize(path));
        var v = cmd.ExecuteScalar();
        return v is null || v is DBNull ? null : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    }

    public void Rename(long id, string label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "UPDATE library SET label = $l WHERE id = $i;";
        cmd.Parameters.AddWithValue("$l", label);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Soft-delete: hide from the list, keep the record.</summary>
    public void Forget(long id)
    {
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "UPDATE library SET forgotten_utc = $t WHERE id = $i;";
        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.Ticks);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<KnownLibrary> All(bool includeForgotten = false)
    {
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = includeForgotten
            ? "SELECT id, path, label, last_opened_utc, forgotten_utc FROM library ORDER BY last_opened_utc DESC;"
            : @"SELECT id, path, label, last_opened_utc, forgotten_utc FROM library
WHERE forgotten_utc IS NULL ORDER BY last_opened_utc DESC;";
        var list = new List<KnownLibrary>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new KnownLibrary(
                r.GetInt64(0),
                r.GetString(1),
                r.GetString(2),
                r.IsDBNull(3) ? null : new DateTime(r.GetInt64(3), DateTimeKind.Utc),
                !r.IsDBNull(4)));
        }
        return list;
    }

    /// <summary>The currently-open library path (null when none).</summary>
    public string? Current
    {
        get => _store.GetSetting(CurrentKey);
        set
        {
            // Setting null or an empty string leaves the stored path unchanged, so the current
            // library can't be cleared through this setter. Any non-empty value is stored as a
            // full path.
            if (value is { Length: > 0 } v)
                _store.SetSetting(CurrentKey, Path.GetFullPath(v));
        }
    }
}
