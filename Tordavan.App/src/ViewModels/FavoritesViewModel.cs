/*
 * Shows favorites as a page of read-only tiles capped at MaxTiles, while the count and byte totals
 * cover every favorite. Fill rebuilds the page and subscribes to each tile's PropertyChanged.
 * OnMemberChanged then removes a tile when it is unfavorited, or reinserts it in sorted order when
 * it is favorited again, and adjusts the totals each time. Clear unsubscribes the tiles and
 * releases their thumbnails before the next fill.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Tordavan.App.Services;
using Tordavan.Core.Grouping;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;

namespace Tordavan.App.ViewModels;

/// <summary>The Favorites tile page: every favorite in ascending base-path order, capped at <see cref="MaxTiles"/> tiles.</summary>
public sealed partial class FavoritesViewModel : ObservableObject
{
    /// <summary>The most tiles the page shows; every favorite stays counted in <see cref="CountText"/>.</summary>
    public const int MaxTiles = 300;

    private readonly ThumbnailService _thumbnails;

    [ObservableProperty]
    public partial GroupMemberViewModel? SelectedMember { get; set; }

    [ObservableProperty]
    public partial bool IsTruncated { get; set; }

    private int _total;
    private long _totalBytes;

    [ObservableProperty]
    public partial string TruncatedText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CountText { get; set; } = string.Empty;

    public FavoritesViewModel(ThumbnailService thumbnails)
    {
        _thumbnails = thumbnails;
        Members = [];
    }

    public ObservableCollection<GroupMemberViewModel> Members { get; }

    /// <summary>Re-reads every tile's localized text after a language switch.</summary>
    public void RefreshText()
    {
        // An empty property name tells bindings that every property changed, so all localized text
        // on the page is read again.
        OnPropertyChanged(string.Empty);
        foreach (var member in Members)
        {
            member.RefreshText();
        }
    }

    public bool HasSelectedMember => SelectedMember is not null;

    public bool HasMembers => Members.Count > 0;

    public bool IsEmpty => Members.Count == 0;

    /// <summary>Replaces the page with <paramref name="favorites"/> (already in base-path order); only the first <see cref="MaxTiles"/> become tiles.</summary>
    public void Fill(IReadOnlyList<MediaFile> favorites, IReadOnlySet<long> singleCopies)
    {
        ArgumentNullException.ThrowIfNull(favorites);
        ArgumentNullException.ThrowIfNull(singleCopies);

        Clear();
        // Take is used only when the list is over the cap.
        var shown = favorites.Count <= MaxTiles ? favorites : favorites.Take(MaxTiles);
        foreach (var file in shown)
        {
            Add(new GroupMemberViewModel(file, isKeeper: false, _thumbnails, readOnly: true)
            {
                IsSingleCopy = singleCopies.Contains(file.Id),
            });
        }

        // The totals come from the full list rather than from the shown tiles, so 450 favorites
        // give 300 tiles and a count of 450.
        _total = favorites.Count;
        _totalBytes = Favorites.TotalBytes(favorites);
        RefreshCounts();
        NotifyContents();
    }

    private void RefreshCounts()
    {
        IsTruncated = _total > MaxTiles;
        TruncatedText = IsTruncated
            ? string.Format(Strings.FolderTileLimit(_total), NumberFormat.Count(Members.Count), NumberFormat.Count(_total))
            : string.Empty;
        CountText = string.Format(
            Strings.FavoritesCount,
            NumberFormat.Count(_total),
            ByteFormat.Humanize(_totalBytes));
    }

    /// <summary>Unfavoriting from the page removes the tile; favoriting puts it back in sorted position.</summary>
    private void OnMemberChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(GroupMemberViewModel.IsFavorite)
            || sender is not GroupMemberViewModel member)
        {
            return;
        }

        if (member.IsFavorite)
        {
            // Guards against adding the same tile twice when it is marked favorite again while
            // still on the page.
            if (Members.Contains(member))
            {
                return;
            }

            Members.Insert(SortedIndexFor(member), member);
            _total++;
            _totalBytes += member.File.SizeBytes;
        }
        else
        {
            var index = Members.IndexOf(member);
            if (index < 0)
            {
                return;
            }

            // The removed tile keeps its PropertyChanged handler, so favoriting it again can put
            // it back on the page.
            Members.RemoveAt(index);
            _total--;
            _totalBytes -= member.File.SizeBytes;
            if (ReferenceEquals(SelectedMember, member))
            {
                // Selection moves to the tile that now fills the slot, or to the new last tile.
                // For example, removing index 4 of 5 selects Min(4, 3) = 3.
                SelectedMember = Members.Count == 0 ? null : Members[Math.Min(index, Members.Count - 1)];
            }
        }

        RefreshCounts();
        NotifyContents();
    }

    /// <summary>
    /// Scans the tiles linearly and returns the first index whose file sorts after the new one.
    /// Ties therefore land after existing equal tiles, and a file that sorts last is appended.
    /// </summary>
    private int SortedIndexFor(GroupMemberViewModel member)
    {
        for (var index = 0; index < Members.Count; index++)
        {
            if (Favorites.Order.Compare(member.File, Members[index].File) < 0)
            {
                return index;
            }
        }

        return Members.Count;
    }

    private void Add(GroupMemberViewModel member)
    {
        member.PropertyChanged += OnMemberChanged;
        Members.Add(member);
    }

    private void Clear()
    {
        // Only tiles still on the page are unsubscribed and have their thumbnails released.
        foreach (var member in Members)
        {
            member.PropertyChanged -= OnMemberChanged;
            member.ReleaseThumbnail();
        }

        Members.Clear();
        SelectedMember = null;
        _total = 0;
        _totalBytes = 0;
    }

    private void NotifyContents()
    {
        OnPropertyChanged(nameof(HasMembers));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>Fills every tile's thumbnail, one at a time.</summary>
    public async Task LoadThumbnailsAsync(int maxEdge)
    {
        // Iterates over a snapshot, because tiles can be removed or inserted while a thumbnail
        // load is awaited.
        foreach (var member in Members.ToArray())
        {
            await member.LoadThumbnailAsync(maxEdge);
        }
    }

    public void Reset()
    {
        Clear();
        // After Clear, this sets the count text to zero and clears the truncation notice.
        RefreshCounts();
        NotifyContents();
    }

    partial void OnSelectedMemberChanged(GroupMemberViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedMember));
        // Marks only the selected tile as inspected; a null selection clears the mark on every
        // tile.
        foreach (var member in Members)
        {
            member.IsInspected = ReferenceEquals(member, value);
        }
    }
}
