namespace Tordavan.App.ViewModels;

/// <summary>One line of the folder report (MainWindow.10's row): a format or a reason files were left out.</summary>
public sealed record FolderReportRow(string Name, string Count, string Detail);
