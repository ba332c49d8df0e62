namespace Tordavan.App.ViewModels;

/// <summary>One row of a statistics table: a label, a count text, a size text; <paramref name="Share"/> is 0-1 (hotspots).</summary>
public sealed record StatRow(string Label, string Detail, string Value, double Share);
