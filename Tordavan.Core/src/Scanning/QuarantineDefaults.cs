namespace Tordavan.Core.Scanning;

/// <summary>
/// Constants for the quarantine vault: the folder name quarantined files are
/// moved under and the manifest file recorded inside it.
/// </summary>
public static class QuarantineDefaults
{
	/// <summary>
	/// Folder name for quarantined files.
	/// German for "quarantine".
	/// </summary>
	public const string FolderName = "Tordavan-Quarantaene";

	/// <summary>Manifest file name inside the quarantine folder.</summary>
	public const string ManifestName = "tordavan-manifest.json";
}
