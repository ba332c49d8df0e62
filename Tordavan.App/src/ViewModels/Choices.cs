using CommunityToolkit.Mvvm.ComponentModel;
using Tordavan.App.Services;
using Tordavan.Core.Grouping;
using Tordavan.Core.Localization;
using Tordavan.Core.Sorting;

namespace Tordavan.App.ViewModels;

// Types MainWindowViewModel's fields name. Texts are read from the table each time; RefreshText
// tells the bindings after a change of language.

/// <summary>One way the measures read (MainWindow.ItemTemplates' BuildMetricStyleItem): its name and a sample.</summary>
public sealed partial class MetricStyleChoice(MetricStyle style) : ObservableObject
{
    public MetricStyle Style { get; } = style;

    public string Label => Strings.Get("MetricStyle" + Style);

    /// <summary>A sharp, well exposed photo's measures in this style.</summary>
    public string Sample => QualityWords.SharpnessLabel(640, Style) + " · " + QualityWords.ExposureLabel(0.82, Style);

    [ObservableProperty] private bool _isSelected;

    public void RefreshText() => OnPropertyChanged(string.Empty);
}

/// <summary>A page of the settings panel (the selectable-entry template: title and description).</summary>
public sealed class SettingsSectionChoice(string key) : ObservableObject
{
    public string Key { get; } = key;

    public string Title => Strings.Get("Settings" + Key);

    public string Description => Strings.Get("Settings" + Key + "Hint");

    public void RefreshText() => OnPropertyChanged(string.Empty);
}

/// <summary>What the browser shows: a folder of the library, or the single copies (no path).</summary>
public sealed class FolderViewModel(string? path) : ObservableObject
{
    public string? Path { get; } = path;

    public string Label => Path ?? Strings.Get("BrowseSingles");

    public void RefreshText() => OnPropertyChanged(string.Empty);
}

/// <summary>One node of the sorted view and, once shown, its photos as read-only tiles.</summary>
public sealed class SortNodeViewModel(SortNode node, ThumbnailService thumbnails, IReadOnlySet<long> singles)
{
    /// <summary>The most tiles a node shows, as the favourites page has it.</summary>
    public const int MaxTiles = FavoritesViewModel.MaxTiles;

    private IReadOnlyList<GroupMemberViewModel>? _members;

    public SortNode Node { get; } = node;

    public string Label => Node.Label;

    public string CountText => NumberFormat.Count(Node.Files.Count);

    public IReadOnlyList<GroupMemberViewModel> Members => _members ??= [.. Node.Files.Take(MaxTiles)
        .Select(f => new GroupMemberViewModel(f, isKeeper: false, thumbnails, readOnly: true) { IsSingleCopy = singles.Contains(f.Id) })];

    public bool IsTruncated => Node.Files.Count > MaxTiles;

    public string TruncatedText => IsTruncated
        ? string.Format(Strings.FolderTileLimit(Node.Files.Count), NumberFormat.Count(MaxTiles), NumberFormat.Count(Node.Files.Count))
        : string.Empty;

    public void ReleaseThumbnails()
    {
        foreach (var member in _members ?? []) member.ReleaseThumbnail();
    }
}

/// <summary>A sort axis, named.</summary>
public sealed class SortAxisChoice(SortAxis axis) : ObservableObject
{
    public SortAxis Axis { get; } = axis;

    public string Label => Strings.Get("SortAxis" + Axis);

    public void RefreshText() => OnPropertyChanged(string.Empty);
}

/// <summary>An order of the photos, named.</summary>
public sealed class SortOrderChoice(SortOrder order) : ObservableObject
{
    public SortOrder Order { get; } = order;

    public string Label => Strings.Get("SortOrder" + Order);

    public void RefreshText() => OnPropertyChanged(string.Empty);
}

/// <summary>One step of the guided tour.</summary>
public sealed record TourStep(string Title, string Body);
