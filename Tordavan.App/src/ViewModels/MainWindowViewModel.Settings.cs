using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordavan.Core.Actions;
using Tordavan.Core.Grouping;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Settings;
using Tordavan.Core.Sorting;
using Tordavan.Core.Storage;

namespace Tordavan.App.ViewModels;

/// <summary>The main window's libraries, settings panel, guided tour and photo browser.</summary>
public sealed partial class MainWindowViewModel
{
    private static readonly string[] TourKeys = ["Folders", "Analyze", "Groups", "Decide", "Settings"];

    private bool _readingSettings;
    private Task _settingsSaved = Task.CompletedTask;
    private string? _newLibraryPath;
    private List<MediaFile> _files = [];
    private HashSet<long> _singles = [];

    public IReadOnlyList<SettingsSectionChoice> SettingsSections { get; } =
        [new("Library"), new("Display"), new("Analysis"), new("System")];

    public IReadOnlyList<MetricStyleChoice> MetricStyles { get; } = [.. Enum.GetValues<MetricStyle>().Select(s => new MetricStyleChoice(s))];

    public IReadOnlyList<LanguageChoice> Languages { get; } = [.. Enum.GetValues<Language>().Select(l => new LanguageChoice(l))];

    public IReadOnlyList<SortAxisChoice> SortAxes { get; } = [.. Enum.GetValues<SortAxis>().Select(a => new SortAxisChoice(a))];

    public IReadOnlyList<SortOrderChoice> SortOrders { get; } = [.. Enum.GetValues<SortOrder>().Select(o => new SortOrderChoice(o))];

    /// <summary>The other libraries this user has opened.</summary>
    public ObservableCollection<LibraryEntry> KnownLibraries { get; } = [];

    public ObservableCollection<FolderViewModel> Folders { get; } = [];

    public ObservableCollection<SortNodeViewModel> SortNodes { get; } = [];

    public int AvailableCores => AppSettings.AvailableCores;

    public string LibraryPath => _library.DatabasePath;

    internal Services.LibraryService Library => _library;

    /// <summary>The last settings write; a change waits for the one before it (one connection).</summary>
    internal Task SettingsSaved => _settingsSaved;

    [ObservableProperty] private string _libraryMessage = string.Empty;
    [ObservableProperty] private string _newLibraryConfirmText = string.Empty;
    [ObservableProperty] private ReorganizePlan? _reorganizePlan;
    [ObservableProperty] private string _reorganizeText = string.Empty;
    [ObservableProperty] private string? _reorganizeSession;

    public bool IsLibrarySection => SelectedSettingsSection == SettingsSections[0];
    public bool IsDisplaySection => SelectedSettingsSection == SettingsSections[1];
    public bool IsAnalysisSection => SelectedSettingsSection == SettingsSections[2];
    public bool IsSystemSection => SelectedSettingsSection == SettingsSections[3];

    /// <summary>Called once by the constructor: the panel's fields, the libraries, and the tour while it was never seen.</summary>
    private void StartSettings()
    {
        SelectedSettingsSection = SettingsSections[0];
        SelectedSortAxis = SortAxes[0];
        SelectedSortOrder = SortOrders[0];
        ReadSettings();
        IsTourVisible = !_library.TourSeen;
    }

    /// <summary>Shows the open library's settings without writing them back.</summary>
    private void ReadSettings()
    {
        var settings = _library.Settings;
        _readingSettings = true;
        SelectedMetricStyle = MetricStyles.First(c => c.Style == settings.MetricStyle);
        SelectedLanguage = Languages.First(c => c.Language == AppLanguage.Current);
        ReducedMotion = settings.ReducedMotion;
        ShowFaceOverlay = settings.ShowFaceOverlay;
        MaxWorkers = Math.Clamp(settings.MaxWorkers, 1, AvailableCores);
        EyeThreshold = settings.EyesClosedAbove;
        IgnoreCoveredEyes = settings.IgnoreCoveredEyes;
        QuarantineRoot = settings.QuarantineRoot;
        _readingSettings = false;
        Roots.Clear();
        foreach (var root in settings.Roots) Roots.Add(new RootFolderItem(root));
        ReadLibraries();
    }

    private void ReadLibraries()
    {
        var current = LibraryRegistry.Normalize(_library.DatabasePath);
        var known = _library.Libraries?.All() ?? [];
        CurrentLibraryLabel = known.FirstOrDefault(k => k.Path == current)?.Label ?? LibraryRegistry.DefaultLabel(current);
        KnownLibraries.Clear();
        foreach (var library in known.Where(k => k.Path != current))
            KnownLibraries.Add(new LibraryEntry(library.Label, library.Path, File.Exists(library.Path)));
    }

    private void SaveSettings(Action<AppSettings> change)
    {
        if (_readingSettings) return;
        change(_library.Settings);
        _settingsSaved = SaveAfterAsync(_settingsSaved);
    }

    private async Task SaveAfterAsync(Task before)
    {
        await before;
        await _library.SaveSettingsAsync(_library.Settings);
    }

    /// <summary>Re-reads every text after a change of language (the window calls it on AppLanguage.Changed).</summary>
    public void RefreshText()
    {
        foreach (var choice in MetricStyles) choice.RefreshText();
        foreach (var choice in SettingsSections) choice.RefreshText();
        foreach (var choice in SortAxes) choice.RefreshText();
        foreach (var choice in SortOrders) choice.RefreshText();
        foreach (var folder in Folders) folder.RefreshText();
        foreach (var group in Groups) group.RefreshText();
        foreach (var member in SelectedSortNode?.Members ?? []) member.RefreshText();
        _favorites?.RefreshText();
        ShowProgress(_progress);
        OnPropertyChanged(nameof(CurrentTourStep));
        OnPropertyChanged(nameof(TourAdvanceLabel));
    }

    // ── settings ──

    [RelayCommand]
    private void CloseSettings() => IsSettingsVisible = false;

    partial void OnSelectedSettingsSectionChanged(SettingsSectionChoice value)
    {
        OnPropertyChanged(nameof(IsLibrarySection));
        OnPropertyChanged(nameof(IsDisplaySection));
        OnPropertyChanged(nameof(IsAnalysisSection));
        OnPropertyChanged(nameof(IsSystemSection));
    }

    [RelayCommand]
    private void SelectMetricStyle(MetricStyleChoice? choice)
    {
        if (choice is not null) SelectedMetricStyle = choice;
    }

    partial void OnSelectedMetricStyleChanged(MetricStyleChoice value)
    {
        foreach (var choice in MetricStyles) choice.IsSelected = choice == value;
        QualityWords.Style = value.Style;
        foreach (var member in Groups.SelectMany(g => g.Members).Concat(SelectedSortNode?.Members ?? []))
            member.RefreshMetricTexts();
        SaveSettings(s => s.MetricStyle = value.Style);
    }

    [RelayCommand]
    private void SelectLanguage(LanguageChoice? choice)
    {
        if (choice is not null) SelectedLanguage = choice;
    }

    partial void OnSelectedLanguageChanged(LanguageChoice value)
    {
        foreach (var choice in Languages) choice.IsSelected = choice == value;
        if (_readingSettings) return;
        AppSettings.StoreLanguage(value.Language);
        AppLanguage.Current = value.Language;
    }

    partial void OnReducedMotionChanged(bool value) => SaveSettings(s => s.ReducedMotion = value);

    partial void OnShowFaceOverlayChanged(bool value) => SaveSettings(s => s.ShowFaceOverlay = value);

    partial void OnMaxWorkersChanged(int value) => SaveSettings(s => s.MaxWorkers = value);

    partial void OnQuarantineRootChanged(string value) => SaveSettings(s => s.QuarantineRoot = value);

    partial void OnEyeThresholdChanged(double value) => _ = ReapplyEyesAsync();

    partial void OnIgnoreCoveredEyesChanged(bool value) => _ = ReapplyEyesAsync();

    /// <summary>The eye rules are a re-query of the stored faces: the groups show again when a photo changed.</summary>
    private async Task ReapplyEyesAsync()
    {
        if (_readingSettings) return;
        SaveSettings(s => (s.EyesClosedAbove, s.IgnoreCoveredEyes) = ((float)EyeThreshold, IgnoreCoveredEyes));
        await _settingsSaved;
        if (await _library.ReapplyEyeThresholdAsync((float)EyeThreshold, IgnoreCoveredEyes) > 0) await LoadAsync();
    }

    // ── libraries ──

    [RelayCommand]
    private Task SwitchLibrary(LibraryEntry? entry) => entry is null ? Task.CompletedTask : OpenLibraryAsync(entry.Path);

    /// <summary>A new library at <paramref name="path"/>, once confirmed.</summary>
    [RelayCommand]
    private void NewLibrary(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        _newLibraryPath = path;
        NewLibraryConfirmText = string.Format(Strings.Get("LibraryNewConfirm"), path);
        IsNewLibraryConfirmVisible = true;
    }

    [RelayCommand]
    private Task ConfirmNewLibrary()
    {
        IsNewLibraryConfirmVisible = false;
        return _newLibraryPath is { } path ? OpenLibraryAsync(path) : Task.CompletedTask;
    }

    [RelayCommand]
    private void CancelNewLibrary() => IsNewLibraryConfirmVisible = false;

    private async Task OpenLibraryAsync(string path)
    {
        await _settingsSaved;
        await _library.SwitchToAsync(path);
        LibraryMessage = string.Empty;
        await ShowLibraryAsync();
    }

    private async Task ShowLibraryAsync()
    {
        ReadSettings();
        OnPropertyChanged(nameof(LibraryPath));
        SelectedFolder = null;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task BackupLibrary(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        await _library.CopyLibraryAsync(path);
        LibraryMessage = string.Format(Strings.Get("LibraryBackedUp"), path);
    }

    [RelayCommand]
    private async Task ResetLibrary()
    {
        await _settingsSaved;
        await _library.ResetLibraryAsync();
        await ShowLibraryAsync();
    }

    // ── guided tour ──

    public TourStep CurrentTourStep => new(Strings.Get($"Tour{TourKeys[TourIndex]}Title"), Strings.Get($"Tour{TourKeys[TourIndex]}Body"));

    public bool IsFirstTourStep => TourIndex == 0;

    public bool IsLastTourStep => TourIndex == TourKeys.Length - 1;

    public double TourProgress => (TourIndex + 1) / (double)TourKeys.Length;

    public string TourAdvanceLabel => Strings.Get(IsLastTourStep ? "TourDone" : "TourNext");

    /// <summary>The next step; on the last one the tour ends and is not shown again.</summary>
    [RelayCommand]
    private void AdvanceTour()
    {
        if (IsLastTourStep) EndTour();
        else TourIndex++;
    }

    [RelayCommand]
    private void TourBack()
    {
        if (!IsFirstTourStep) TourIndex--;
    }

    [RelayCommand]
    private void EndTour()
    {
        IsTourVisible = false;
        _library.MarkTourSeen();
    }

    // ── browsing and reorganising ──

    public bool IsBrowsing => SelectedFolder is not null;

    /// <summary>Opens the browser on the library's folders and its single copies.</summary>
    [RelayCommand]
    private async Task Browse()
    {
        var shown = SelectedFolder?.Path;
        var loaded = await _library.LoadAsync();
        _files = [.. loaded.Files.Where(f => f.Format.IsPhoto())];
        _singles = [.. SingleCopies.Find(loaded.Files, loaded.Groups).Select(f => f.Id)];
        SinglesView = new FolderViewModel(null);
        Folders.Clear();
        Folders.Add(SinglesView);
        foreach (var dir in _files.Select(f => f.Directory!).Concat(_library.Settings.Roots).Distinct().Order(StringComparer.Ordinal))
            Folders.Add(new FolderViewModel(dir));
        SelectedFolder = Folders.FirstOrDefault(f => shown is not null && f.Path == shown) ?? SinglesView;
    }

    [RelayCommand]
    private void CloseBrowse() => SelectedFolder = null;

    partial void OnSelectedFolderChanged(FolderViewModel? value)
    {
        OnPropertyChanged(nameof(IsBrowsing));
        ShowSorted();
    }

    partial void OnIncludeSubfoldersChanged(bool value) => ShowSorted();

    partial void OnSelectedSortAxisChanged(SortAxisChoice value) => ShowSorted();

    partial void OnSelectedSortOrderChanged(SortOrderChoice value) => ShowSorted();

    /// <summary>The photos of the shown folder (with its subfolders if asked), or the single copies.</summary>
    private IEnumerable<MediaFile> ShownFiles() => SelectedFolder switch
    {
        null => [],
        { Path: null } => _files.Where(f => _singles.Contains(f.Id)),
        { Path: { } dir } => _files.Where(f => f.Directory == dir
            || (IncludeSubfolders && f.Path.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.Ordinal))),
    };

    /// <summary>The shown photos in nodes along the axis (the folder each would be filed under), in the chosen order.</summary>
    private void ShowSorted()
    {
        SelectedSortNode = null;
        SortNodes.Clear();
        ReorganizePlan = null;
        if (SelectedSortAxis is not { Axis: var axis } || SelectedSortOrder is not { Order: var order }) return;
        var files = order switch
        {
            SortOrder.Newest => ShownFiles().OrderByDescending(Taken),
            SortOrder.Oldest => ShownFiles().OrderBy(Taken),
            SortOrder.Largest => ShownFiles().OrderByDescending(f => f.Pixels),
            _ => ShownFiles().OrderBy(f => f.FileName, StringComparer.CurrentCultureIgnoreCase),
        };
        var nodes = files.GroupBy(f => LibraryReorganizer.FolderOf(f, axis)).Select(g => new SortNode(g.Key, [.. g]));
        // By date the nodes follow the photos' order; otherwise they go by name.
        if (order is not (SortOrder.Newest or SortOrder.Oldest)) nodes = nodes.OrderBy(n => n.Label, StringComparer.CurrentCultureIgnoreCase);
        foreach (var node in nodes) SortNodes.Add(new SortNodeViewModel(node, _thumbnails, _singles));
        SelectedSortNode = SortNodes.FirstOrDefault();
    }

    private static DateTime Taken(MediaFile file) => file.TakenAt ?? file.ModifiedUtc.ToLocalTime();

    partial void OnSelectedSortNodeChanged(SortNodeViewModel? oldValue, SortNodeViewModel? newValue)
    {
        oldValue?.ReleaseThumbnails();
        if (newValue is not null) _ = LoadTilesAsync(newValue);
    }

    private static async Task LoadTilesAsync(SortNodeViewModel node)
    {
        foreach (var member in node.Members) await member.LoadThumbnailAsync(TileEdge);
    }

    /// <summary>Plans filing the shown photos under <paramref name="targetRoot"/> by the axis: moved (Relocate) or copied (Export).</summary>
    public async Task PlanReorganizeAsync(string targetRoot, ActionKind kind)
    {
        var plan = await _library.PlanReorganizeAsync([.. SortNodes.Select(n => n.Node)], SelectedSortAxis.Axis, targetRoot, kind);
        ReorganizeText = string.Join(" ", new[]
        {
            ActionWords.Headline(kind, plan.Moves.Count), ActionWords.Destination(kind, plan.TargetRoot), ActionWords.ReversalText(kind),
            plan.Refused.Count > 0 ? string.Format(Strings.GuardSkippedCount(plan.Refused.Count), NumberFormat.Count(plan.Refused.Count)) : "",
        }.Where(t => t.Length > 0));
        ReorganizePlan = plan;
    }

    [RelayCommand]
    private async Task Reorganize()
    {
        if (ReorganizePlan is not { } plan) return;
        ReorganizePlan = null;
        var outcome = await _library.ReorganizeAsync(plan, null, CancellationToken.None);
        // Only a move can be put back from the log; a copy leaves nothing to undo.
        ReorganizeSession = ActionWords.Reversal(outcome.Kind) == ActionReversal.Manifest && outcome.Done > 0 ? outcome.SessionId : null;
        await ShowMovedAsync();
        ReorganizeText = string.Format(Strings.Get("ReorganizeDone"), NumberFormat.Count(outcome.Done), NumberFormat.Count(outcome.Failed));
    }

    [RelayCommand]
    private void CancelReorganize()
    {
        ReorganizePlan = null;
        ReorganizeText = string.Empty;
    }

    [RelayCommand]
    private async Task UndoReorganize()
    {
        if (ReorganizeSession is not { } session) return;
        ReorganizeSession = null;
        var outcome = await _library.UndoAsync(session, CancellationToken.None);
        await ShowMovedAsync();
        ReorganizeText = string.Join(" ", [string.Format(Strings.Get("ReorganizeUndone"), NumberFormat.Count(outcome.Restored)), .. outcome.Messages]);
    }

    /// <summary>Files moved: the groups and the browser read the library again.</summary>
    private async Task ShowMovedAsync()
    {
        await LoadAsync();
        await Browse();
    }
}
