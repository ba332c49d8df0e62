using Tordavan.App.Localization;
using Tordavan.App.Services;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;

namespace Tordavan.App.ViewModels;

/// <summary>The last scan as the main window's folder report shows it: per format, what was left out, and the
/// scan folders that could not be read.</summary>
public sealed class FolderReportViewModel
{
    public FolderReportViewModel(LibraryService.FolderReport report, IReadOnlyList<string> unreachableRoots)
    {
        var scan = report.Scan;
        HasFolderReport = scan.FinishedUtc is not null;
        FolderReportTitle = scan.FinishedUtc is { } finished
            ? string.Format(Loc.Text("FolderReportTitle"), NumberFormat.Date(finished.ToLocalTime()))
            : string.Empty;
        int count = report.Formats.Sum(f => f.Count);
        FolderReportSummary = string.Format(Strings.GroupSubtitle(count), NumberFormat.Count(count),
            ByteFormat.Humanize(report.Formats.Sum(f => f.Bytes)));
        FolderReportNote = unreachableRoots.Count == 0
            ? string.Empty
            : string.Format(Loc.Text("FolderReportUnreachable"), string.Join(", ", unreachableRoots));
        FolderReportRows =
        [
            .. report.Formats.OrderByDescending(f => f.Count)
                .Select(f => new FolderReportRow(f.Format.DisplayName(), NumberFormat.Count(f.Count), ByteFormat.Humanize(f.Bytes))),
            .. scan.Skips.Select(s => new FolderReportRow(Loc.Text("Skip" + s.Reason), NumberFormat.Count(s.Count),
                string.Join(", ", s.Examples))),
        ];
    }

    public bool HasFolderReport { get; }

    public string FolderReportTitle { get; }

    public string FolderReportSummary { get; }

    public string FolderReportNote { get; }

    public bool HasFolderReportNote => FolderReportNote.Length > 0;

    public IReadOnlyList<FolderReportRow> FolderReportRows { get; }
}
