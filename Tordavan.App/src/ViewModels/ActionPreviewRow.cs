namespace Tordavan.App.ViewModels;

/// <summary>One figure of the removal preview (the metric row of MainWindow.DataTemplates).</summary>
public sealed record ActionPreviewRow(string Label, string Value, string Detail);
