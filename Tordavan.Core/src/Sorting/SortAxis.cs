namespace Tordavan.Core.Sorting;

/// <summary>
/// Controls HOW files are sorted, grouped and labeled — never WHETHER a file
/// gets analyzed.
/// </summary>
public enum SortAxis
{
    /// <summary>Group into day-buckets by capture time.</summary>
    Time,
    /// <summary>Group by camera model.</summary>
    Camera,
    /// <summary>Group by (refined) file type.</summary>
    Format,
}

/// <summary>
/// Newest and Oldest order by capture time; Largest compares width times height, so 4000x3000
/// outranks 5000x2000.
/// </summary>
public enum SortOrder
{
    /// <summary>Newest first (by capture time).</summary>
    Newest,
    /// <summary>Oldest first (by capture time).</summary>
    Oldest,
    /// <summary>Largest by pixel area.</summary>
    Largest,
    /// <summary>By filename.</summary>
    Name,
}
