namespace Tordavan.App.ViewModels;

/// <summary>One figure of the removal preview (MainWindow.9's metric row).</summary>
public sealed record ActionPreviewRow(string Label, string Value, string Detail);
