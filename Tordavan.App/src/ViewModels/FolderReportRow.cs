namespace Tordavan.App.ViewModels;

/// <summary>One line of the folder report (the row of the main window's ReportTemplates): a format or a reason files were left out.</summary>
public sealed record FolderReportRow(string Name, string Count, string Detail);
