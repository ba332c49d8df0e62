using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordavan.App.Localization;
using Tordavan.Core.Actions;
using Tordavan.Core.Grouping;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;

namespace Tordavan.App.ViewModels;

/// <summary>The main window's clean-up: removal with its preview, undo, the quarantine purge, the favourites page
/// and the folder report.</summary>
public sealed partial class MainWindowViewModel
{
    private SafetyVerdict? _verdict;

    /// <summary>Where marked photos can go from the main window.</summary>
    public IReadOnlyList<ActionChoice> ActionChoices { get; } = [new(ActionKind.Trash), new(ActionKind.Quarantine)];

    /// <summary>The preview's figures: destination, files and bytes.</summary>
    public IReadOnlyList<ActionPreviewRow> PreviewRows => Preview is { } p
        ? [new(ActionWords.Destination(p.Kind), NumberFormat.Count(p.FileCount), ByteFormat.Humanize(p.Bytes))]
        : [];

    /// <summary>How the previewed action is undone.</summary>
    public string PreviewReversal => Preview is { } p ? ActionWords.ReversalText(p.Kind) : string.Empty;

    /// <summary>What the last action, undo or purge did, line by line.</summary>
    public ObservableCollection<string> ActionReport { get; } = [];

    public FavoritesViewModel Favorites => _favorites ??= new FavoritesViewModel(_thumbnails);
    private FavoritesViewModel? _favorites;

    [ObservableProperty] private bool _isFavoritesVisible;

    /// <summary>Checks the marked photos for the chosen destination and shows what would happen.</summary>
    [RelayCommand]
    private async Task PreviewAction()
    {
        SelectedActionChoice ??= ActionChoices[0];
        var kind = SelectedActionChoice.Kind;
        var verdict = await _library.CheckAsync(Groups.Select(g => g.Group).ToList(),
            Groups.SelectMany(g => g.SelectedIds).ToHashSet(), kind);
        var approved = verdict.Approved.Select(f => f.Id).ToHashSet();
        _verdict = verdict;
        Preview = SafetyGuard.BuildPreview(verdict, kind, Groups.Count(g => g.Group.Members.Any(m => approved.Contains(m.Id))));
        PreviewHeadline = ActionWords.Headline(kind, Preview.FileCount);
        IsPreviewVisible = true;
    }

    partial void OnSelectedActionChoiceChanged(ActionChoice value)
    {
        if (IsPreviewVisible) PreviewActionCommand.Execute(null);
    }

    partial void OnPreviewChanged(ActionPreview? value)
    {
        OnPropertyChanged(nameof(PreviewRows));
        OnPropertyChanged(nameof(PreviewReversal));
        ConfirmActionCommand.NotifyCanExecuteChanged();
    }

    private bool CanConfirmAction() => Preview is { FileCount: > 0 };

    /// <summary>Moves the approved photos; they stay on their tiles, shown as removed.</summary>
    [RelayCommand(CanExecute = nameof(CanConfirmAction))]
    private async Task ConfirmAction()
    {
        if (_verdict is not { } verdict || Preview is not { } preview) return;
        IsPreviewVisible = false;
        _verdict = null;
        var outcome = await _library.ExecuteAsync(verdict.Approved, preview.Kind, null, CancellationToken.None);
        await RefreshRemovedAsync();
        Report(string.Format(Loc.Text("ActionDone"), NumberFormat.Count(outcome.Done), ByteFormat.Humanize(outcome.BytesFreed)),
            outcome.Failures);
    }

    [RelayCommand]
    private void CancelAction()
    {
        IsPreviewVisible = false;
        _verdict = null;
    }

    /// <summary>Undoes the newest session that still has something to put back.</summary>
    [RelayCommand]
    private async Task UndoLast()
    {
        var sessions = await _library.SessionsAsync();
        if (sessions.FirstOrDefault(s => s.Completed > 0) is not { } last) return;
        ReportUndo(await _library.UndoAsync(last.SessionId, CancellationToken.None));
        await RefreshRemovedAsync();
    }

    [RelayCommand]
    private async Task UndoAll()
    {
        ReportUndo(await _library.UndoAllAsync(CancellationToken.None));
        await RefreshRemovedAsync();
    }

    private void ReportUndo(UndoOutcome outcome) =>
        Report(string.Format(Loc.Text("UndoDone"), NumberFormat.Count(outcome.Restored)), outcome.Messages);

    /// <summary>Asks before the purge: what it deletes and what it leaves alone.</summary>
    [RelayCommand]
    private async Task PreviewPurge()
    {
        var preview = await _library.PreviewPurgeAsync();
        PurgeConfirmBody = string.Format(Loc.Text("PurgeConfirmBody"), NumberFormat.Count(preview.Deleted), ByteFormat.Humanize(preview.BytesFreed));
        PurgeConfirmSkipped = preview.Skipped == 0
            ? string.Empty
            : string.Format(Loc.Text("PurgeConfirmSkipped"), NumberFormat.Count(preview.Skipped));
        IsPurgeConfirmVisible = true;
    }

    [RelayCommand]
    private async Task Purge()
    {
        IsPurgeConfirmVisible = false;
        var outcome = await _library.PurgeQuarantineAsync();
        Report(string.Format(Loc.Text("PurgeDone"), NumberFormat.Count(outcome.Deleted), ByteFormat.Humanize(outcome.BytesFreed)),
            outcome.Failures);
    }

    [RelayCommand]
    private void CancelPurge() => IsPurgeConfirmVisible = false;

    /// <summary>The favourite photos of the library, each marked when it is the only copy.</summary>
    [RelayCommand]
    private async Task ShowFavorites()
    {
        var loaded = await _library.LoadAsync();
        var favorites = loaded.Files.Where(f => f.IsFavorite).Order(Tordavan.Core.Grouping.Favorites.Order).ToList();
        var singles = SingleCopies.Find(loaded.Files, loaded.Groups).Select(f => f.Id).ToHashSet();
        Favorites.Fill(favorites, singles);
        await RefreshRemovedAsync();
        IsFavoritesVisible = true;
        _ = Favorites.LoadThumbnailsAsync(TileEdge);
    }

    [RelayCommand]
    private void CloseFavorites()
    {
        IsFavoritesVisible = false;
        Favorites.Reset();
    }

    [RelayCommand]
    private async Task ShowFolderReport()
    {
        FolderReport = new FolderReportViewModel(await _library.LoadFolderReportAsync(), _library.UnreachableRoots);
        IsFolderReportVisible = true;
    }

    [RelayCommand]
    private void CloseFolderReport() => IsFolderReportVisible = false;

    /// <summary>Shows every photo as the action log has it: moved to the trash or quarantine, or in place.</summary>
    private async Task RefreshRemovedAsync()
    {
        var latest = await _library.RemovedFilesAsync();
        foreach (var member in Groups.SelectMany(g => g.Members).Concat(Favorites.Members))
            member.RemovedAs = latest.TryGetValue(member.File.Id, out var record) && ActionWords.LeavesLibrary(record.Kind)
                ? record.Kind
                : null;
    }

    private void Report(string headline, IEnumerable<string> lines)
    {
        ActionReport.Clear();
        ActionReport.Add(headline);
        foreach (var line in lines) ActionReport.Add(line);
    }
}
