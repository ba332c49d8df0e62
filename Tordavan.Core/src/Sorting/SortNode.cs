using Tordavan.Core.Model;

namespace Tordavan.Core.Sorting;

/// <summary>One node of the sorted view: its label and the files under it.</summary>
public sealed record SortNode(string Label, IReadOnlyList<MediaFile> Files);
