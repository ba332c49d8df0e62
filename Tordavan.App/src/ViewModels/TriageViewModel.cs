using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordavan.App.Services;
using Tordavan.Core.Imaging;
using Tordavan.Core.Localization;

namespace Tordavan.App.ViewModels;

/// <summary>
/// The triage window: the photos of one group one at a time, each kept, marked for removal or kept
/// as a favourite. The choices are the group's own marks and favourites; undo takes back the last.
/// </summary>
public sealed partial class TriageViewModel : ObservableObject, IDisposable
{
    private readonly InspectionImageService _images;
    private readonly Action<long, bool>? _favoriteChanged;
    private readonly List<GroupMemberViewModel> _members;
    private readonly List<TriageDecision> _decisions = [];
    private CancellationTokenSource _loading = new();
    private Bitmap? _image;
    private Bitmap? _keeperImage;
    private int _index;

    [ObservableProperty] private double _magnification = 1.0;
    [ObservableProperty] private double _centerX = 0.5;
    [ObservableProperty] private double _centerY = 0.5;
    [ObservableProperty] private bool _isFitted = true;
    [ObservableProperty] private bool _isLoading;

    /// <summary>While true, the stage shows the best shot in place of the current photo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentImage))]
    private bool _isComparing;

    /// <param name="favoriteChanged">Carries a favourite set or taken back to the list, which writes it down.</param>
    public TriageViewModel(GroupViewModel group, InspectionImageService images, Action<long, bool>? favoriteChanged = null)
    {
        Group = group;
        _images = images;
        _favoriteChanged = favoriteChanged;
        // What was already moved away has nothing left to decide.
        _members = group.Members.Where(m => m.IsPresent).ToList();
    }

    public GroupViewModel Group { get; }

    public GroupMemberViewModel? Current => _index < _members.Count ? _members[_index] : null;

    public bool IsFinished => _index >= _members.Count;

    public Bitmap? CurrentImage => IsComparing && _keeperImage is not null ? _keeperImage : _image;

    public double ImageWidth => Current?.File.Width ?? 0;
    public double ImageHeight => Current?.File.Height ?? 0;
    public bool IsBestShot => Current?.IsKeeper ?? false;
    public string CurrentPath => Current?.FullPath ?? string.Empty;
    public string FileName => Current?.FileName ?? string.Empty;
    public string? SharpnessWord => Current?.SharpnessWord;
    public string? ExposureWord => Current?.ExposureWord;
    public string Dimensions => Current?.DimensionText ?? string.Empty;
    public string FileSize => Current?.SizeText ?? string.Empty;
    public string? CompareText => Current?.SharpnessComparison;
    public string? HintText => Current?.Explanation;
    public string CaptureDate => Current?.TakenText ?? string.Empty;
    public string CameraText => Current?.CameraText ?? string.Empty;

    public string ProgressText =>
        $"{NumberFormat.Count(Math.Min(_index + 1, _members.Count))} / {NumberFormat.Count(_members.Count)}";

    public double Progress => _members.Count == 0 ? 100 : 100.0 * _decisions.Count / _members.Count;

    public string ZoomText => $"{Magnification * 100:F0} %";

    public int KeptCount => _decisions.Count(d => d.Choice == TriageChoice.Keep);
    public int RemovedCount => _decisions.Count(d => d.Choice == TriageChoice.Remove);
    public int FavoriteCount => _decisions.Count(d => d.Choice == TriageChoice.Favorite);

    public bool CanUndo => _decisions.Count > 0;

    public string UndoTip => CanUndo
        ? $"{Strings.Get("TriageUndo")}: {_decisions[^1].Member.FileName}"
        : Strings.Get("TriageUndo");

    /// <summary>Loads the best shot's image for comparing, then the first photo.</summary>
    public async Task LoadAsync()
    {
        if (Group.Members.FirstOrDefault(m => m.IsKeeper) is { } keeper)
            _keeperImage = await Load(keeper, CancellationToken.None);
        await LoadCurrentAsync();
    }

    /// <summary>Marks the current photo for removal; the best shot is never marked, so it stays where it is.</summary>
    public Task RemoveAsync() => Current is { CanDecide: false } ? Task.CompletedTask : DecideAsync(TriageChoice.Remove);

    public Task FavoriteAsync() => DecideAsync(TriageChoice.Favorite);

    public Task KeepAsync() => DecideAsync(TriageChoice.Keep);

    private async Task DecideAsync(TriageChoice choice)
    {
        if (Current is not { } member) return;
        _decisions.Add(new TriageDecision(member, choice, member.IsSelected, member.IsFavorite));
        // A favourite is kept too: SelectAllButKeeper never marks one either.
        member.IsSelected = choice == TriageChoice.Remove;
        if (choice == TriageChoice.Favorite) SetFavorite(member, true);
        _index++;
        await LoadCurrentAsync();
    }

    /// <summary>Takes back the last decision and shows its photo again, also from the finished screen.</summary>
    public async Task UndoAsync()
    {
        if (_decisions.Count == 0) return;
        var last = _decisions[^1];
        _decisions.RemoveAt(_decisions.Count - 1);
        last.Member.IsSelected = last.WasSelected;
        SetFavorite(last.Member, last.WasFavorite);
        _index = _members.IndexOf(last.Member);
        await LoadCurrentAsync();
    }

    private void SetFavorite(GroupMemberViewModel member, bool value)
    {
        if (member.IsFavorite == value) return;
        member.IsFavorite = value;
        _favoriteChanged?.Invoke(member.File.Id, value);
    }

    private async Task LoadCurrentAsync()
    {
        _loading.Cancel();
        _loading = new CancellationTokenSource();
        var token = _loading.Token;
        _image = Current?.Thumbnail;
        IsComparing = false;
        IsFitted = true;
        IsLoading = Current is not null && _image is null;
        // Every text reads the current photo.
        OnPropertyChanged(string.Empty);
        if (Current is not { } member) return;
        var image = await Load(member, token);
        if (token.IsCancellationRequested) return;
        if (image is not null) _image = image;
        IsLoading = false;
        OnPropertyChanged(nameof(CurrentImage));
    }

    /// <summary>The photo at full size as far as one pane's budget allows, so 1:1 shows real pixels.</summary>
    private Task<Bitmap?> Load(GroupMemberViewModel member, CancellationToken token)
    {
        var file = member.File;
        return _images.GetAsync(file.Path, file.Orientation, InspectionBudget.MaxEdgeFor(file.Width, file.Height, 1), token);
    }

    [RelayCommand]
    private void ZoomIn() => SetMagnification(Magnification * 1.5);

    [RelayCommand]
    private void ZoomOut() => SetMagnification(Magnification / 1.5);

    [RelayCommand]
    private void ZoomOneToOne() => SetMagnification(1.0);

    [RelayCommand]
    private void ZoomFit() => IsFitted = true;

    private void SetMagnification(double value)
    {
        IsFitted = false;
        Magnification = Math.Clamp(value, 0.01, 8.0);
    }

    partial void OnMagnificationChanged(double value) => OnPropertyChanged(nameof(ZoomText));

    public void Dispose()
    {
        _loading.Cancel();
        _loading.Dispose();
    }
}
