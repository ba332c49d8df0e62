using System.IO;

namespace Selvodor.Client.Licensing;

/// <summary>Die Ordnerstruktur unter dem Anwenderordner (<c>~/Selvodor/</c>, <c>%APPDATA%\Selvodor\</c>).</summary>
/// <param name="directory">Lizenzordner des Produkts: <c>~/Selvodor/{produkt}/</c> bzw. <c>%APPDATA%\Selvodor\{produkt}\</c>.</param>
public sealed class LicenseFolder(string directory)
{
    /// <summary>Der Lizenzordner des Produkts.</summary>
    public string Directory => directory;

    /// <summary>Der importierte Lizenzschlüssel (Klarschrift-Token).</summary>
    public string Keyfile => Path.Combine(directory, "lizenz.keyfile");

    /// <summary>Die Zugangsdaten zum Lizenzserver (JSON).</summary>
    public string Credentials => Path.Combine(directory, "zugang.json");

    /// <summary>Der fortgeschriebene Zeitzeuge.</summary>
    public string ClockMark => Path.Combine(directory, "uhrmarke");

    /// <summary>Die Startbahn (JSON).</summary>
    public string Runway => Path.Combine(directory, "startbahn.json");

    /// <summary>Der zuletzt geholte Vertrauensschlüssel-Satz.</summary>
    public string Jwks => Path.Combine(directory, "jwks.json");

    /// <summary>Rückfallstelle des Fingerabdrucks im Anwenderordner.</summary>
    public string FingerprintFallback => Path.Combine(directory, "geraet.id");
}
