using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordavan.App.Services;
using Tordavan.Core.Actions;
using Tordavan.Core.Imaging;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Platform;

namespace Tordavan.App.ViewModels;

/// <summary>
/// One section in <see cref="MainWindowViewModel.Groups"/>: the header, the strip of photographs and the
/// marked count below them.  It knows its members; the list decides every choice.
/// </summary>
public sealed partial class GroupViewModel : ObservableObject
{
    /// <summary>Carries a change of keeper to the list, which writes it down and updates its working snapshot.</summary>
    private readonly Action<long, DateTime>? _keeperChosen;

    /// <summary>
    /// Order matters in the constructor: the IsSelected handler is attached before LinkSidecars and
    /// the volume check, so any unmarking they do is recounted, and distances are set once the
    /// keeper flags exist.
    /// </summary>
    public GroupViewModel(CandidateGroup group, ThumbnailService thumbnails, Action<long, DateTime>? keeperChosen = null)
    {
        Group = group;
        _keeperChosen = keeperChosen;
        Members = new ObservableCollection<GroupMemberViewModel>(
            group.Members
                .OrderByDescending(m => m.Id == group.KeeperId)
                // Among the rest, best first by the same score the keeper was chosen by, so a change
                // of mind reads as a change of place.  It needs no load: the engine wrote the score
                // down with the group, and every member has one.
                .ThenByDescending(m => m.QualityScore ?? 0)
                .Select(m => new GroupMemberViewModel(m, isKeeper: m.Id == group.KeeperId, thumbnails)));

        foreach (var member in Members)
            member.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(GroupMemberViewModel.IsSelected))
                    RefreshCounters();
            };

        RefreshDistances();
        LinkSidecars();
        // Volumes do not answer one another for their pairings: a group whose members are
        // split over two disconnected discs says the same, and marks nothing for deletion.
        SpansVolumes = VolumeInfo.SpansVolumes(group.Members.Select(m => m.Path));
        if (SpansVolumes)
            foreach (var member in Members)
                member.IsSelected = false;
        // This writes the backing field, so OnSelectedMemberChanged does not run; IsInspected is
        // set by hand on the next line. An empty group leaves nothing selected or inspected.
        _selectedMember = Members.FirstOrDefault(m => m.IsKeeper) ?? Members.FirstOrDefault();
        if (_selectedMember is not null) _selectedMember.IsInspected = true;
        // The default marks are set through the members' fields, so they are counted here once.
        RefreshCounters();
    }

    /// <summary>
    /// Whether this group's members are split over two disconnected volumes — the reason
    /// its members cannot be marked for deletion, offered to no one.
    /// </summary>
    public bool SpansVolumes { get; }

    public CandidateGroup Group { get; }

    public ObservableCollection<GroupMemberViewModel> Members { get; }

    /// <summary>Sets the language of this group's own strings again at once.</summary>
    public void RefreshText()
    {
        // An empty property name tells bindings that every property changed, so all localized
        // strings are read again.
        OnPropertyChanged(string.Empty);
        foreach (var member in Members) member.RefreshText();
    }

    public long Id => Group.Id;
    public GroupKind Kind => Group.Kind;
    public string KindText => CsvExport.Describe(Group.Kind);
    public string? Reason => Group.Reason;
    public int MemberCount => Members.Count;
    public bool IsExactDuplicate => Group.Kind == GroupKind.ExactDuplicate;
    public bool IsVisualDuplicate => Group.Kind == GroupKind.VisualDuplicate;
    public bool IsBurst => Group.Kind == GroupKind.Burst;

    /// <summary>
    /// What this group verifiably is, about its members ("honest naming"):
    /// the kind's name while hashing and hamming say nothing about the day; the measured spread of
    /// the day once it does, so that a group of far-apart shots is not still called a burst, nor a
    /// group of an hour or two said to be earlier than a second; and an unmeasured group is named that
    /// way, so that it is not read as one that was measured and came out only a second.
    /// </summary>
    public string KindDetail
    {
        get
        {
            if (Group.Kind == GroupKind.ExactDuplicate) return Strings.KindExact;
            if (Group.Kind == GroupKind.VisualDuplicate) return Strings.KindVisual;

            // Only members with a TakenAt count. With fewer than two dated members there is no
            // spread to measure, so the kind's own name is used.
            var days = Members.Select(m => m.File.TakenAt).Where(t => t.HasValue).Select(t => t!.Value).ToList();
            if (days.Count < 2) return Strings.KindBurst;
            // For example, shots at 10:00:00.0 and 10:00:42.3 give 42.3 s, shown as "42 s". A 0.4
            // s spread shows UnderOneSecond, 1.6 s rounds to "2 s", and two hours shows "7200 s".
            var span = days.Max() - days.Min();
            return span.TotalSeconds < 1 ? Strings.UnderOneSecond : $"{span.TotalSeconds:F0} s";
        }
    }

    /// <summary>The heading used in the section header: "3 photograps with the same content".</summary>
    public string Headline => string.Format(Strings.GroupSubtitle(MemberCount), MemberCount, KindDetail);

    /// <summary>
    /// Whether the grouping behind this group is a judgement call rather than a surer answer about
    /// its members — true for nothing else than a burst.  Drives the line under
    /// the header, so an unsure group does not read as sure.
    /// </summary>
    public bool IsJudgementCall => Group.Kind == GroupKind.Burst;

    /// <summary>
    /// How unsure this group's reading is, when it is unsure at all — the answer
    /// the hint explains.  With hashing and honest naming every
    /// reading is surer than it used to be, so most groups offer no more than the kind's own hint
    /// and the settings to change it.
    /// </summary>
    public string ConfidenceText => Group.Kind switch
    {
        GroupKind.ExactDuplicate => Strings.KindExactHint,
        GroupKind.VisualDuplicate => Strings.KindVisualHint,
        GroupKind.Burst => Strings.KindBurstHint,
        _ => string.Empty,
    };

    /// <summary>
    /// Whether one of this group's photographs is currently in inspection, and the inspector may
    /// appear at all.  The group header's close button sets the pick back, which hides it again.
    /// </summary>
    public bool HasSelectedMember => SelectedMember is not null;

    /// <summary>
    /// Links each member to its companion when the group holds both editions of one shot, and sets
    /// both as selectable unless one of the pair is the keeper.  The keeper stands for its whole
    /// shot: neither of its editions is questioned while it does, and the other pair comes down as
    /// one member anyway, with its sidecar.
    /// </summary>
    private void LinkSidecars()
    {
        // ToDictionary throws if two members share a File.Id, so each file must appear only once
        // in a group.
        var byId = Members.ToDictionary(m => m.File.Id);
        foreach (var member in Members)
        {
            var partnerId = Group.PartnerOf(member.File.Id);
            // A partner id of 0 means no companion. A companion that is not among this group's
            // members is also left unlinked.
            member.Partner = partnerId != 0 && byId.TryGetValue(partnerId, out var partner) ? partner : null;
        }
        // All partners are linked by the loop above before BelongsToKeeper is read here.
        foreach (var member in Members)
            if (member.BelongsToKeeper)
                // A keeper cannot be the choice anyway, and is not the one the person must open:
                // unchecking its own box makes the button above read as free, when nothing is freed.
                member.IsSelected = false;
    }

    /// <summary>
    /// The distance, in bits, between the 64-bit hashes of this group's working keeper and each of
    /// its members: how alike the two are by the same cue the grouping used.
    /// Nothing when either of the two has none yet, and for the keeper against itself.
    /// </summary>
    private void RefreshDistances()
    {
        var keeper = Members.FirstOrDefault(m => m.IsKeeper);
        var keeperHash = keeper?.File.PHash;
        foreach (var member in Members)
        {
            // This stays null when there is no keeper or either hash is missing, and for the
            // keeper itself. With no keeper, every member gets null for all four values.
            member.DistanceToKeeper = keeperHash is { } h && member.File.PHash is { } p && !member.IsKeeper
                ? PerceptualHash.Distance(h, p) : null;
            // The keeper's two scores, set against the member's own, so the table can say how much
            // less sharp and how much more blown-out another of the group is than its keeper.
            member.KeeperBlur = member.IsKeeper ? null : keeper?.File.BlurScore;
            member.KeeperExposure = member.IsKeeper ? null : keeper?.File.ExposureScore;
            // The keeper is referred to as itself, in a line about a runner-up: "only itself".
            member.Keeper = member.IsKeeper ? null : keeper;
        }
    }

    /// <summary>
    /// With nothing marked, a short text replaces the "n of m" form.
    /// </summary>
    public string SelectionText =>
        SelectedCount == 0 ? Strings.NothingMarkedShort : string.Format(Strings.MarkedOf, SelectedCount, MemberCount);

    public string SizeText => ByteFormat.Humanize(SelectedBytes);

    /// <summary>Recounts the marked members, after any of them is toggled or the keeper moves.</summary>
    public void RefreshCounters()
    {
        SelectedCount = Members.Count(m => m.IsSelected);
        SelectedBytes = Members.Where(m => m.IsSelected).Sum(m => m.File.SizeBytes);
        // SelectionText and SizeText are computed from the counters, so their change notices are
        // raised here by hand.
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(SizeText));
    }

    /// <summary>Ids of the marked (but not kept) members, for the list to put in its basket.</summary>
    public IEnumerable<long> SelectedIds => Members.Where(m => m.IsSelected).Select(m => m.File.Id);

    /// <summary>
    /// The generated SelectedCount and SelectedBytes properties raise their own change notices. The
    /// byte total is a long, so several large files can be summed without overflowing an int.
    /// </summary>
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private long _selectedBytes;

    /// <summary>
    /// The photograph this group's box is showing a close-up of, and the one whose details
    /// sit under it; the keeper is shown first.  Moving it here from the
    /// host's pane-wide field is what lets the box open under its own photograph rather than
    /// near it.
    /// </summary>
    [ObservableProperty] private GroupMemberViewModel? _selectedMember;

    /// <summary>
    /// Exactly one member is inspected at a time, or none when the pick is cleared.
    /// </summary>
    partial void OnSelectedMemberChanged(GroupMemberViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedMember));
        foreach (var member in Members)
            member.IsInspected = ReferenceEquals(member, value);
    }

    [RelayCommand]
    private void SelectAllButKeeper()
    {
        // Nor dispute its members: it is none of their business whose choice it is, and what would
        // move out of it would not be this photograph.
        if (SpansVolumes) return;
        // Only members that are not favorites, not removed, not the keeper nor its partner end up marked.
        // Everything else is unmarked, even if it was marked before.
        foreach (var member in Members)
            if (member.IsFavorite || member.IsRemoved)
                member.IsSelected = false;                  // liked, or kept aside as worse: not ours to dispute
            else member.IsSelected = !member.IsKeeper && !member.BelongsToKeeper;  // the keeper's own pair stays with it, as in LinkSidecars
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var member in Members) member.IsSelected = false;
    }

    /// <summary>
    /// Makes the given member the keeper of its group, without touching whether it is marked: the
    /// star stage has no star to give, so moving off this group removes
    /// nothing, and a person deciding between two does not get the other bought and thrown out in
    /// the meantime.  The change is this group's alone and cancels with its session.
    /// </summary>
    [RelayCommand]
    private void MakeKeeper(GroupMemberViewModel? member)
    {
        if (member is null) return;

        // What was removed is not a candidate for anything, the keeper least of all: there is nothing
        // there to be chosen and then deleted in its place.
        if (member.IsRemoved) return;

        // All members are cleared first, so exactly one keeper remains even if the old and new
        // keeper are the same member.
        foreach (var m in Members) m.IsKeeper = false;
        member.IsKeeper = true;
        member.IsSelected = false;                 // The keeper is the one thing that is never marked.

        // And no longer the person's, if the companion had been put among them: the pair moves as one
        // in both cases, and a keeper must never be marked for deletion.
        if (member.Partner is { } partner) partner.IsSelected = false;

        // Both editions of the keeper's shot are its (above), and the lock on the other pair's edits
        // belongs to whichever of its two editions that last time was kept. Said again now, so an
        // edit of the choice made here is locked as well.
        foreach (var m in Members) m.NotifyPairState();

        // Written down right away, with the date, so a choice made and closed profits for good and the
        // next look shows where the file used to stand: the candidate keeper and the star
        // making it are one thing, and the date turns on the star's own appearance and
        // disappearance.  The list holds this snapshot, which it writes back; the exporter
        // answers for what is on the sheet, not for this memory.
        Group.KeeperId = member.File.Id;
        // One timestamp is taken, so the file and the list's record receive the same value.
        var moment = DateTime.UtcNow;
        member.File.KeeperChosenUtc = moment;
        _keeperChosen?.Invoke(member.File.Id, moment);

        // Distances and keeper scores are relative to the keeper, so they are recomputed after the
        // keeper has moved.
        RefreshCounters();
        RefreshDistances();
    }

    public async Task LoadThumbnailsAsync(int maxEdge)
    {
        // The loop walks a copy of the members, so a change to the collection during an await does
        // not break it. Thumbnails load one after another.
        foreach (var member in Members.ToArray()) await member.LoadThumbnailAsync(maxEdge);
    }

    /// <summary>Drops every member's image, when the group's section itself goes.</summary>
    public void ReleaseThumbnails()
    {
        foreach (var member in Members) member.ReleaseThumbnail();
    }
}
