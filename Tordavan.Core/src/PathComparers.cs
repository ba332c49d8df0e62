namespace Tordavan.Core;

/// <summary>
/// How paths compare on this system: case-blind where the file system is (Windows, macOS),
/// exact elsewhere.
/// </summary>
public static class PathComparers
{
    private static readonly bool CaseBlind = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>Whether two paths name the same file.</summary>
    public static StringComparison IdentityComparison { get; } =
        CaseBlind ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static IEqualityComparer<string> Identity { get; } =
        CaseBlind ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The order paths are listed in for a person.</summary>
    public static IComparer<string> DisplayOrder { get; } =
        StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture, ignoreCase: true);
}
