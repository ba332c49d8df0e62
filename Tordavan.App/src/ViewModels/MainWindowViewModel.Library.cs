using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordavan.App.Services;
using Tordavan.Core.Grouping;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Pipeline;

namespace Tordavan.App.ViewModels;

/// <summary>The main window's library: scan folders, the analysis, and the group list it yields.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>The edge tiles ask their thumbnails at (a tile is 288 wide, its image 210 high).</summary>
    public const int TileEdge = 320;

    private readonly LibraryService _library;
    private readonly ThumbnailService _thumbnails = new();

    public MainWindowViewModel(LibraryService library)
    {
        _library = library;
        Roots = new(library.Settings.Roots.Select(p => new RootFolderItem(p)));
        // Visual duplicates need the signature stage; the quicker pass finds exact copies and bursts only.
        _deepAnalysis = true;
        _progressText = string.Empty;
        StartSettings();
    }

    /// <summary>Decodes photos for the compare and triage windows.</summary>
    public InspectionImageService Images { get; } = new();

    public ObservableCollection<RootFolderItem> Roots { get; }

    /// <summary>The duplicate groups of the library: the list that holds every GroupViewModel.</summary>
    public ObservableCollection<GroupViewModel> Groups { get; } = [];

    [ObservableProperty] private GroupViewModel? _selectedGroup;
    [ObservableProperty] private bool _isAnalyzing;
    [ObservableProperty] private string _progressText;

    /// <summary>Scan folders the last analysis could not reach.</summary>
    public IReadOnlyList<string> UnreachableRoots => _library.UnreachableRoots;

    /// <summary>Asks the window to put a text on the clipboard (MainWindow's constructor subscribes).</summary>
    public event Action<string>? CopyToClipboardRequested;

    [RelayCommand]
    private async Task AddFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        path = Path.GetFullPath(path);
        if (_library.Settings.Roots.Contains(path)) return;
        _library.Settings.Roots.Add(path);
        await _library.SaveSettingsAsync(_library.Settings);
        Roots.Add(new RootFolderItem(path));
    }

    [RelayCommand]
    private async Task RemoveFolder(string? path)
    {
        if (path is null || !_library.Settings.Roots.Remove(path)) return;
        await _library.SaveSettingsAsync(_library.Settings);
        foreach (var item in Roots.Where(r => r.Path == path).ToList()) Roots.Remove(item);
    }

    /// <summary>Runs the analysis over the scan folders with the window's options, then shows the library's groups.</summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task Analyze(CancellationToken ct)
    {
        IsAnalyzing = true;
        ShowProgress(null);
        var progress = new Progress<AnalysisProgress>(ShowProgress);
        try
        {
            await _library.AnalyzeAsync(_library.Settings.Roots.ToList(),
                DeepAnalysis ? AnalysisStage.Signature : AnalysisStage.Metadata, DetectPeople, progress, ct);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
            ShowProgress(new AnalysisProgress(AnalysisPhase.Cancelled, 0, 0, 0, 0, 0, 0, TimeSpan.Zero));
        }
        finally
        {
            IsAnalyzing = false;
            OnPropertyChanged(nameof(UnreachableRoots));
        }
    }

    /// <summary>The analysis's last progress, kept so that a change of language words it again.</summary>
    private AnalysisProgress? _progress;

    private void ShowProgress(AnalysisProgress? progress) => ProgressText = (_progress = progress) switch
    {
        null => string.Empty,
        { Phase: AnalysisPhase.Cancelled } => Strings.Get("Phase" + nameof(AnalysisPhase.Cancelled)),
        { } q => $"{Strings.Get("Phase" + q.Phase)}: {NumberFormat.Count(q.MetadataDone + q.Skipped)} / {NumberFormat.Count(q.Enumerated)}",
    };

    /// <summary>Shows the groups the library holds.</summary>
    public async Task LoadAsync()
    {
        var loaded = await _library.LoadAsync();
        foreach (var old in Groups) old.ReleaseThumbnails();
        Groups.Clear();
        foreach (var group in loaded.Groups)
        {
            // A keeper chosen by hand is stored with its file (SetKeeperAsync) and goes before the stored
            // proposal, as SelectionPolicy.ChooseKeeper has it at the next grouping.
            if (SelectionPolicy.HumanChoice(group.Members) is { } human) group.KeeperId = human.Id;
            Groups.Add(new GroupViewModel(group, _thumbnails, (id, at) => _ = _library.SetKeeperAsync(id, at)));
        }
        await RefreshRemovedAsync();
        SelectedGroup = Groups.FirstOrDefault();
    }

    partial void OnSelectedGroupChanged(GroupViewModel? oldValue, GroupViewModel? newValue)
    {
        oldValue?.ReleaseThumbnails();
        if (newValue is not null) _ = newValue.LoadThumbnailsAsync(TileEdge);
    }

    /// <summary>Shows a photo of the selected group in the inspector.</summary>
    public void Inspect(GroupMemberViewModel member)
    {
        if (SelectedGroup is { } group && group.Members.Contains(member)) group.SelectedMember = member;
    }

    /// <summary>The member tile's crown: this photo becomes its group's keeper.</summary>
    [RelayCommand]
    private void KeepInstead(GroupMemberViewModel? member)
    {
        var group = Groups.FirstOrDefault(g => member is not null && g.Members.Contains(member));
        group?.MakeKeeperCommand.Execute(member);
    }

    /// <summary>Favourites are library state: the mark is written down at once.</summary>
    [RelayCommand]
    private Task ToggleFavorite(GroupMemberViewModel? member)
    {
        if (member is null) return Task.CompletedTask;
        member.IsFavorite = !member.IsFavorite;
        return _library.SetFavoriteAsync(member.File.Id, member.IsFavorite);
    }

    /// <summary>Writes down a favourite set or taken back elsewhere (the triage window).</summary>
    public void SaveFavorite(long fileId, bool value) => _ = _library.SetFavoriteAsync(fileId, value);

    /// <summary>Puts a removed photo back from the action history.</summary>
    public async Task RestoreAsync(GroupMemberViewModel member)
    {
        if ((await _library.UndoFileAsync(member.File.Id)).Restored > 0) member.RemovedAs = null;
    }

    public void Dispose()
    {
        AnalyzeCancelCommand.Execute(null);
        foreach (var group in Groups) group.ReleaseThumbnails();
    }
}
