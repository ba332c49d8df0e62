using CommunityToolkit.Mvvm.ComponentModel;
using Tordavan.App.Services;
using Tordavan.Core.Grouping;
using Tordavan.Core.Imaging;
using Tordavan.Core.Localization;
using Tordavan.Core.Metadata;
using Tordavan.Core.Model;
using Avalonia.Media.Imaging;

namespace Tordavan.App.ViewModels;

/// <summary>
///     Wraps a <see cref="MediaFile" /> as one row of a group. Two rows may hold the same
///     photo, and they are two rows for the user too.
/// </summary>
public sealed partial class GroupMemberViewModel : ObservableObject
{
    private readonly ThumbnailService _thumbnails;
    private CancellationTokenSource? _loading;

    [ObservableProperty] private bool _isKeeper;

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] private Bitmap? _thumbnail;
    [ObservableProperty] private bool _isLoadingThumbnail;

    [ObservableProperty] private bool _isInspected;

    [ObservableProperty] private double? _keeperBlur;
    [ObservableProperty] private double? _keeperExposure;

    [ObservableProperty] private ActionKind? _removedAs;

    [ObservableProperty] private GroupMemberViewModel? _partner;

    /// <summary>Index in the comparison slot, 0 when it is outside it.</summary>
    [ObservableProperty] private int _comparisonSlot;

    /// <summary>Hamming distance from the group keeper; null when it has not been computed.</summary>
    [ObservableProperty] private int? _distanceToKeeper;

    private bool _syncingPartner;

    [ObservableProperty] private bool _thumbnailFailed;

    public GroupMemberViewModel(MediaFile file, bool isKeeper, ThumbnailService thumbnails,
        bool readOnly = false)
    {
        File = file;
        _thumbnails = thumbnails;
        // Set through the property on purpose, so the keeper-dependent texts and Can* flags are
        // notified.
        IsKeeper = isKeeper;
        IsReadOnly = readOnly;
        // Everything is marked by default: the keeper is kept, the rest is removed.
        // A read-only line is always one viewed in isolation: there is nothing to merge there.
        _isSelected = !isKeeper && !readOnly;
    }

    /// <summary>Rewrites every display string; called after the language has been switched.</summary>
    public void RefreshText()
    {
        // An empty property name tells bindings that every property changed, so each localized
        // string is read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>A single-photo workspace opened from the file list: the row is inspected and never acted on.</summary>
    public bool IsReadOnly { get; }

    /// <summary>True when this row is the only copy of its photo, so there is nothing to decide.</summary>
    public bool IsSingleCopy { get; init; }

    /// <summary>
    ///     Whether the inspected frame has an eye closed. Never true for a shot the detector did
    ///     not see photographed at all: a ShareX screenshot carries no detection result here,
    ///     yet it is in no way the case that its eyes are closed.
    /// </summary>
    public bool HasEyesClosed => File.Has(MediaFlags.EyesClosed);

    /// <summary>
    ///     Human face count line with the open-eye share, or null when the frame was not analysed
    ///     with the human detector, for which there is nothing to show.
    /// </summary>
    public string? FacesText
    {
        get
        {
            var faces = File.Faces;
            // Null means no face analysis ran, and 0 means it ran and found nobody. These two
            // cases must stay distinct.
            if (faces is null) return null;
            if (faces.Value is 0) return Strings.DetailFacesNone;
            // The open-eye percentage appears only when EyeScore exists, and a missing closed-eye
            // count is shown as 0.
            return File.EyeScore is { } share
                ? string.Format(Strings.DetailFacesValueTop, NumberFormat.Count(faces.Value),
                    NumberFormat.Count(File.EyesClosed ?? 0), NumberFormat.Percent(share))
                : string.Format(Strings.DetailFacesValue, NumberFormat.Count(faces.Value),
                    NumberFormat.Count(File.EyesClosed ?? 0));
        }
    }

    /// <summary>Whether <see cref="FacesText" /> has anything to show.</summary>
    public bool HasFacesText => FacesText is not null;

    public MediaFile File { get; }

    public GroupMemberViewModel? Keeper { get; set; }

    /// <summary>
    ///     How sharp this file is, as a word, 'blurry' or 'sharp'. The pair is colour coded on
    ///     every list row instead of being explained each time, which is the reading that is
    ///     actually being made of a photo.
    /// </summary>
    public string? SharpnessWord => QualityWords.SharpnessLabel(File.BlurScore);

    /// <summary>How much light reached this file, 'badly exposed' or 'well exposed'.</summary>
    public string? ExposureWord => QualityWords.ExposureLabel(File.ExposureScore);

    /// <summary>Whether this file is sharper, blurrier or as sharp as the group keeper.</summary>
    public string? SharpnessComparison => QualityWords.SharpnessVersusKeeper(File.BlurScore, KeeperBlur);

    /// <summary>The resolution in megapixels.</summary>
    public string? MegapixelText => QualityWords.Megapixels(File.Pixels);

    /// <summary>The raw metrics behind the wordings above, for those who want the number.</summary>
    public string? RawMetrics => QualityWords.Raw(File);

    /// <summary>Re-reads the wordings after the sharpness reference or the language has changed.</summary>
    public void RefreshMetricTexts()
    {
        OnPropertyChanged(nameof(Explanation));
        OnPropertyChanged(nameof(SharpnessWord));
        OnPropertyChanged(nameof(ExposureWord));
        OnPropertyChanged(nameof(DetailRows));
    }

    /// <summary>
    ///     The user's own keep list. Unlike <see cref="RemovedAs" /> this changes nothing on its
    ///     own: it is a mark the run below the workspace acts on.
    /// </summary>
    public bool IsFavorite
    {
        get => File.IsFavorite;
        set
        {
            // The early return keeps bindings from being notified when nothing changed.
            if (File.IsFavorite == value) return;
            // This writes through to the model, so the mark outlives this row.
            File.IsFavorite = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FavoriteMenuHeader));
        }
    }

    public string FavoriteMenuHeader => IsFavorite ? Strings.FavoriteRemove : Strings.FavoriteAdd;

    /// <summary>
    ///     What the context menu calls comparing this photo. On the group keeper there is
    ///     nothing specific to compare it with, so it asks to compare the whole group, which is
    ///     the one reading available there.
    /// </summary>
    public string CompareMenuHeader => IsKeeper ? Strings.CompareGroup : Strings.CompareWithBest;

    public bool IsPresent => RemovedAs is null;

    /// <summary>Moved away already (trash or quarantine); the opposite of <see cref="IsPresent" />.</summary>
    public bool IsRemoved => RemovedAs is not null;

    /// <summary>Label for a photo that has already been moved away.</summary>
    public string RemovedText => RemovedAs switch
    {
        ActionKind.Trash => Strings.StateInTrash,
        ActionKind.Quarantine => Strings.StateInQuarantine,
        _ => string.Empty
    };

    /// <summary>
    /// A moved-away row stays in the list but is dimmed.
    /// </summary>
    public double ContentOpacity => IsRemoved ? 0.32 : 1.0;

    /// <summary>This photo has a partner when two have the same picture.</summary>
    public bool HasPartner => Partner is not null;

    /// <summary>
    ///     The partner lives in the keeper's line. A user decision on the pair would be wrong:
    ///     the engine already settled it, so the copy in the other line is not offered the
    ///     choice again.
    /// </summary>
    public bool BelongsToKeeper => Partner is { IsKeeper: true };

    /// <summary>The footer's status line stands alone, without the selection box: a read-only tile or the keeper's pair.</summary>
    public bool ShowsSelectionLabel => BelongsToKeeper || IsReadOnly;

    /// <summary>One line saying which photo this one shares its image with.</summary>
    public string PartnerText => Partner is not { } other
        ? string.Empty
        : string.Format(Strings.PairedWith, other.FileName);

    /// <summary>Rewrites everything that depends on a partner that has just been found or lost.</summary>
    public void NotifyPairState()
    {
        // Call this after a partner's IsKeeper changes. BelongsToKeeper reads through the partner,
        // so this row gets no notification of its own.
        OnPropertyChanged(nameof(BelongsToKeeper));
        OnPropertyChanged(nameof(ShowsSelectionLabel));
        OnPropertyChanged(nameof(CanDecide));
        OnPropertyChanged(nameof(CanMarkForRemoval));
        OnPropertyChanged(nameof(CanUnmark));
        OnPropertyChanged(nameof(StatusText));
    }

    // Toolbar buttons are always visible (disabled when not applicable) so the user never has
    // to hunt for a mode toggle that only appears, mode-dependently, inside the right-click menu.

    public bool CanDecide => !IsKeeper && !IsRemoved && !BelongsToKeeper && !IsReadOnly;

    /// <summary>
    /// This flag and CanUnmark are never both true. Only one of the two toolbar actions is enabled
    /// at a time.
    /// </summary>
    public bool CanMarkForRemoval => CanDecide && !IsSelected;

    public bool CanUnmark => CanDecide && IsSelected;

    /// <summary>
    /// A keeper may be picked even from a row tied to the keeper's pair, which CanDecide excludes.
    /// </summary>
    public bool CanMakeKeeper => !IsKeeper && !IsRemoved && !IsReadOnly;

    /// <summary>Records the slot without renumbering: the group rebuilds the order from the sort column first.</summary>
    public void NotifyComparisonSlot(int slot)
    {
        // This records the slot only. Slot 0 means outside the comparison, and the IsSlotN flags
        // follow it through OnComparisonSlotChanged.
        if (ComparisonSlot == slot) return;
        ComparisonSlot = slot;
    }

    /// <summary>
    /// Slots run from 1; any positive value counts as being in the comparison.
    /// </summary>
    public bool IsInComparison => ComparisonSlot > 0;

    public bool IsSlot1 => ComparisonSlot == 1;
    public bool IsSlot2 => ComparisonSlot == 2;
    public bool IsSlot3 => ComparisonSlot == 3;
    public bool IsSlot4 => ComparisonSlot == 4;

    public string FileName => File.FileName;

    /// <summary>
    ///     The full source path as strings for the list columns. Unlike <see cref="File" /> these
    ///     are plain text, so the ordinary column sorting and grid filtering apply to them. The
    ///     list columns of a group are bound through these rather than straight into the model,
    ///     which is what allows column filters: <see cref="GroupMemberViewModel" /> has to stay the
    ///     one instance per row for per-row state such as the comparison slot.
    /// </summary>
    public string FullPath => File.Path;

    public string SizeText => ByteFormat.Humanize(File.SizeBytes);

    public string DimensionText => File.Width > 0 ? $"{File.Width} x {File.Height}" : Strings.Unknown;

    public string TakenText => File.TakenAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? Strings.NoShotDate;

    /// <summary>
    ///     Camera as one line. The EXIF normally already carries the maker inside the model
    ///     because the field is the camera, not the hand on it, but the maker is not guaranteed
    ///     to be there: RAW makers write it into a field the metadata reader does not take.
    /// </summary>
    public string CameraText
    {
        get
        {
            var make = File.CameraMake?.Trim();
            var model = File.CameraModel?.Trim();
            // When both make and model are missing or blank, the result is an empty string, and
            // DetailRows then drops the camera row.
            if (string.IsNullOrEmpty(model)) return make ?? string.Empty;
            if (string.IsNullOrEmpty(make)) return model;
            // Some bodies put the brand inside the model itself, so it is not repeated there.
            return model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : make + " " + model;
        }
    }

    /// <summary>The why of this row, worded once so the header tip and the detail row agree.</summary>
    public string? Explanation => QualityWords.Describe(File);

    /// <summary>Removal state first class: 'будет удалён' instead of a mystery row.</summary>
    public string StatusText
    {
        get
        {
            if (IsRemoved) return RemovedText;
            if (IsReadOnly) return IsSingleCopy ? Strings.OnlyOnceLong : Strings.HasSecondCopy;
            if (IsKeeper) return Strings.BestShot;
            if (BelongsToKeeper) return Strings.BelongsToBestShot;
            return IsSelected ? Strings.WillBeRemoved : Strings.Stays;
        }
    }

    public string FormatText => File.Format.DisplayName();

    private string OrientationText => File.Orientation switch
    {
        1 => Strings.OrientNormal,
        2 => Strings.OrientFlipH,
        3 => Strings.Orient180,
        4 => Strings.OrientFlipV,
        5 => Strings.OrientFlip90,
        6 => Strings.Orient90Cw,
        7 => Strings.OrientFlip270,
        8 => Strings.Orient90Ccw,
        _ => string.Format(Strings.OrientUnknown, File.Orientation)
    };

    private string FlagsText
    {
        get
        {
            var parts = new List<string>();
            // "Screenshot" and "RAW" are literal and are not translated with the other flags.
            if (File.Has(MediaFlags.Screenshot)) parts.Add("Screenshot");
            if (File.Has(MediaFlags.Blurry)) parts.Add(Strings.FlagBlurry);
            if (File.Has(MediaFlags.Underexposed)) parts.Add(Strings.FlagUnderexposed);
            if (File.Has(MediaFlags.Overexposed)) parts.Add(Strings.FlagOverexposed);
            if (File.Has(MediaFlags.NoExif)) parts.Add(Strings.FlagNoExif);
            if (File.Has(MediaFlags.HasEmbeddedThumbnail)) parts.Add(Strings.FlagExifThumb);
            if (File.Has(MediaFlags.RawSidecar)) parts.Add("RAW");
            if (File.Has(MediaFlags.OnNetworkVolume)) parts.Add(Strings.FlagNetworkDrive);
            if (File.Has(MediaFlags.FormatUnsupported)) parts.Add(Strings.FlagExactOnly);
            if (File.Has(MediaFlags.DecodeFailed)) parts.Add(Strings.FlagUndecodable);
            return string.Join(", ", parts);
        }
    }

    private string StageText => File.Stage switch
    {
        AnalysisStage.None => Strings.StageNone,
        AnalysisStage.Metadata => Strings.StageMetadata,
        AnalysisStage.Signature => Strings.StageSignature,
        AnalysisStage.Semantic => Strings.StageSemantic,
        _ => File.Stage.ToString()
    };

    public IReadOnlyList<DetailRow> DetailRows
    {
        get
        {
            // The comparison colour is carried by the value, never by the row's own word: on
            // every metric row the word is the same 'Резкость', and a brush on it only ever
            // coloured a free-standing note.
            var rows = new List<DetailRow>
            {
                new(Strings.RowFormat, FormatText),
                new(Strings.RowSize, ByteFormat.Humanize(File.SizeBytes))
            };
            // Both sides are required here, unlike DimensionText, which tests only the width.
            if (File.Width > 0 && File.Height > 0)
            {
                // For example, 24_000_000 pixels gives 24.0 MP.
                var mp = File.Pixels / 1_000_000.0;
                rows.Add(new DetailRow(Strings.RowDimensions,
                    $"{NumberFormat.Count(File.Width)} x {NumberFormat.Count(File.Height)}  ({NumberFormat.Decimal1(mp)} MP)"));
            }

            rows.Add(new DetailRow(Strings.RowTaken, File.TakenAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? Strings.NoShotDate));
            if (!string.IsNullOrWhiteSpace(CameraText))
                rows.Add(new DetailRow(Strings.RowCamera, CameraText));

            var aperture = ExifWords.Aperture(File.Shot.Aperture);
            if (aperture is { Length: > 0 }) rows.Add(new DetailRow(Strings.RowAperture, aperture));

            var shutter = ExifWords.ExposureTime(File.Shot.ExposureSeconds);
            if (shutter is { Length: > 0 }) rows.Add(new DetailRow(Strings.RowShutter, shutter));

            var iso = ExifWords.Iso(File.Shot.Iso);
            if (iso is { Length: > 0 }) rows.Add(new DetailRow(Strings.RowIso, iso));

            var focal = ExifWords.FocalLength(File.Shot.FocalLength, File.Shot.FocalLength35);
            if (focal is { Length: > 0 }) rows.Add(new DetailRow(Strings.RowFocalLength, focal));

            // Orientation 1 is the upright default and is not worth a row. Any value outside 1 to
            // 8 is shown with its raw number.
            if (File.Orientation != 1)
                rows.Add(new DetailRow(Strings.RowOrientation, OrientationText));

            // The third argument colours the value against the keeper, and it compares nothing
            // when KeeperBlur is null.
            if (File.BlurScore is not null)
                rows.Add(new DetailRow(Strings.RowSharpness, SharpnessWord,
                    QualityWords.Compare(File.BlurScore, KeeperBlur)));

            if (SharpnessComparison is { Length: > 0 })
                rows.Add(new DetailRow(string.Empty, SharpnessComparison));

            if (File.ExposureScore is not null)
                rows.Add(new DetailRow(Strings.RowExposure, ExposureWord,
                    QualityWords.Compare(File.ExposureScore, KeeperExposure)));

            if (File.QualityScore is { } quality)
            {
                // The score is a fraction, so for example 0.873 is shown as 87.3.
                rows.Add(new DetailRow(Strings.RowQuality,
                    string.Format(Strings.QualityOfHundred, NumberFormat.Decimal1(quality * 100))));
            }

            if (FacesText is { } faces) rows.Add(new DetailRow(Strings.DetailFaces, faces));

            if (DistanceToKeeper is { } distance)
                rows.Add(new DetailRow(Strings.RowDistanceToBest, string.Format(Strings.DistanceBits, distance)));

            if (File.PHash is { } phash)
                rows.Add(new DetailRow("pHash", phash.ToString("x16")));

            if (File.Sha256 is { Length: > 0 } sha)
                rows.Add(new DetailRow("SHA-256", Convert.ToHexStringLower(sha)[..16] + "..."));

            rows.Add(new DetailRow(Strings.RowAnalysis, StageText));

            var flags = FlagsText;
            if (!string.IsNullOrEmpty(flags)) rows.Add(new DetailRow(Strings.RowFlags, flags));

            // The folder row is always last and always present, even when empty.
            rows.Add(new DetailRow(Strings.RowFolder, File.Directory ?? string.Empty));
            return rows;
        }
    }

    /// <summary>
    /// While no failure is recorded the hint says loading. After a failure it tells a readable
    /// format apart from one the system cannot decode at all.
    /// </summary>
    public string ThumbnailHint =>
        ThumbnailFailed ? SystemCodecs.CanDecode(File.Format) ? Strings.ThumbUnreadable : Strings.ThumbNoPreview : Strings.ThumbLoading;

    /// <summary>
    ///     What to do about a missing preview, shown only on the failed ones where it can
    ///     actually be said. A decoder that could not find the system codec says what to
    ///     install; a file the decoder does not read at all says that instead of pointing at
    ///     a codec that would not have made it readable; and a file that should decode but
    ///     failed is told so.
    /// </summary>
    public string ThumbnailHintTip => !ThumbnailFailed ? string.Empty : File.Format switch
    {
        MediaFormat.Heic => Strings.SystemCodecMissingHint,
        MediaFormat.Avif => Strings.AvifCodecMissingHint,
        _ when File.Format.IsRaw() => Strings.RawCodecMissingHint,
        MediaFormat.JpegXl => Strings.JpegXlMissingHint,
        _ => SystemCodecs.CanDecode(File.Format) ? Strings.DecodeFailedHint : string.Format(Strings.NoDecoderHint, FormatText)
    };

    /// <summary>Loads the preview once; the cache shares the bitmap between views.</summary>
    public async Task LoadThumbnailAsync(int maxEdge)
    {
        // A row that is already loaded or still loading is not fetched twice. After a failure
        // Thumbnail stays null, so a later call tries again.
        if (Thumbnail is not null || IsLoadingThumbnail) return;
        // Only a finished or released load can still hold a token here, because an active one
        // returned above.
        _loading?.Cancel();
        _loading = new CancellationTokenSource();
        IsLoadingThumbnail = true;
        try
        {
            Thumbnail = await _thumbnails.GetAsync(File.Path, File.Orientation, maxEdge, _loading.Token);
            // A cancelled load skips this line and leaves ThumbnailFailed as it was, so a
            // cancelled preview is not shown as unreadable.
            ThumbnailFailed = Thumbnail is null;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // This runs in finally, so a cancelled or throwing load can never leave the row stuck
            // in the loading state.
            IsLoadingThumbnail = false;
        }
    }

    public void ReleaseThumbnail()
    {
        // Clearing Thumbnail lets the next LoadThumbnailAsync fetch again. The bitmap is only
        // dropped here and never disposed, since the cache may share it with other views.
        _loading?.Cancel();
        Thumbnail = null;
    }

    partial void OnIsKeeperChanged(bool value)
    {
        // Every property computed from IsKeeper has to be listed here, or bound controls keep
        // showing the old state.
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CompareMenuHeader));
        OnPropertyChanged(nameof(CanDecide));
        OnPropertyChanged(nameof(CanMarkForRemoval));
        OnPropertyChanged(nameof(CanUnmark));
        OnPropertyChanged(nameof(CanMakeKeeper));
    }

    partial void OnIsSelectedChanged(bool value)
    {
        // StatusText and the two mark buttons read IsSelected and must refresh before the partner
        // is synced.
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanMarkForRemoval));
        OnPropertyChanged(nameof(CanUnmark));
        // The other copy of the same picture follows the mark, unless it is a keeper.
        if (_syncingPartner || Partner is not { } partner) return;
        _syncingPartner = true;
        try
        {
            // Setting the partner runs the partner's own handler, which tries to set this row back
            // to the same value. The generated setter ignores an unchanged value, so the round
            // trip ends there. The flag stops this row from re-entering while it pushes. A keeper
            // partner is never marked from here.
            if (partner.IsSelected != value && !partner.IsKeeper)
                partner.IsSelected = value;
        }
        finally
        {
            _syncingPartner = false;
        }
    }

    partial void OnKeeperBlurChanged(double? value)
    {
        // Both the comparison word and the colour in DetailRows depend on the keeper's score.
        OnPropertyChanged(nameof(SharpnessComparison));
        OnPropertyChanged(nameof(DetailRows));
    }

    partial void OnKeeperExposureChanged(double? value)
    {
        OnPropertyChanged(nameof(DetailRows));
    }

    partial void OnRemovedAsChanged(ActionKind? value)
    {
        // Moving a photo away clears its mark first. Through OnIsSelectedChanged this also unmarks
        // its partner, unless that partner is a keeper, so a removed pair never stays marked for
        // removal.
        if (value is not null) IsSelected = false;
        // Every removal-dependent property is raised here, including the Can* flags, so toolbar
        // buttons disable as soon as the file is moved.
        OnPropertyChanged(nameof(IsRemoved));
        OnPropertyChanged(nameof(IsPresent));
        OnPropertyChanged(nameof(RemovedText));
        OnPropertyChanged(nameof(ContentOpacity));
        OnPropertyChanged(nameof(CanDecide));
        OnPropertyChanged(nameof(CanMarkForRemoval));
        OnPropertyChanged(nameof(CanUnmark));
        OnPropertyChanged(nameof(CanMakeKeeper));
        OnPropertyChanged(nameof(StatusText));
    }

    partial void OnPartnerChanged(GroupMemberViewModel? value)
    {
        // CanMarkForRemoval and CanUnmark also follow CanDecide. NotifyPairState raises them when
        // the pair settles.
        OnPropertyChanged(nameof(HasPartner));
        OnPropertyChanged(nameof(BelongsToKeeper));
        OnPropertyChanged(nameof(ShowsSelectionLabel));
        OnPropertyChanged(nameof(PartnerText));
        OnPropertyChanged(nameof(CanDecide));
        OnPropertyChanged(nameof(StatusText));
    }

    partial void OnComparisonSlotChanged(int value)
    {
        // The four slot flags are derived from ComparisonSlot and must be raised together with it.
        OnPropertyChanged(nameof(IsInComparison));
        OnPropertyChanged(nameof(IsSlot1));
        OnPropertyChanged(nameof(IsSlot2));
        OnPropertyChanged(nameof(IsSlot3));
        OnPropertyChanged(nameof(IsSlot4));
    }

    partial void OnDistanceToKeeperChanged(int? value)
    {
        // The distance row is built only when a value exists, so the list is rebuilt.
        OnPropertyChanged(nameof(DetailRows));
    }

    partial void OnThumbnailFailedChanged(bool value)
    {
        // Both hint texts branch on ThumbnailFailed.
        OnPropertyChanged(nameof(ThumbnailHint));
        OnPropertyChanged(nameof(ThumbnailHintTip));
    }
}
