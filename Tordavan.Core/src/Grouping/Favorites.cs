using Tordavan.Core.Model;

namespace Tordavan.Core.Grouping;

/// <summary>The files a person marked as favourites, as the favourites page lists them.</summary>
public static class Favorites
{
    public static long TotalBytes(IReadOnlyList<MediaFile> favorites) => favorites.Sum(f => f.SizeBytes);

    /// <summary>By path in display order: folder by folder, then by name.</summary>
    public static IComparer<MediaFile> Order { get; } =
        Comparer<MediaFile>.Create((a, b) => PathComparers.DisplayOrder.Compare(a.Path, b.Path));
}
