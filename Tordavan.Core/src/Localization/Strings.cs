using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace Tordavan.Core.Localization;

/// <summary>
/// The program's texts in the current language (<see cref="AppLanguage.Current"/>).
/// </summary>
/// <remarks>
/// One embedded JSON table per language (Strings/en.json, ...), key = member name or lookup key. A plural key holds
/// an object with one template per CLDR category ("one", "few", "many", "other"). A language without a table, or a key
/// missing from it, falls back to English; a key missing there reads as the key itself.
/// </remarks>
public static class Strings
{
    private const string ResourcePrefix = "Tordavan.Core.Localization.Strings.";
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Tables = new();
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

    /// <summary>The text of a key in the current language (<c>{loc:Text Key}</c> and <c>Loc.Text</c> read it).</summary>
    public static string Get(string key)
        => Table(AppLanguage.Code(AppLanguage.Current)).TryGetValue(key, out var text)
            || Table("en").TryGetValue(key, out text) ? text : key;

    /// <summary>The template of a plural key in the form that <paramref name="count"/> takes.</summary>
    internal static string Plural(string key, long count)
    {
        var culture = AppLanguage.Culture;
        var table = Table(AppLanguage.Code(AppLanguage.Current));
        if (table.TryGetValue(key + "." + PluralCategory(culture, count), out var text)
            || table.TryGetValue(key + ".other", out text))
        {
            return text;
        }
        return Table("en").TryGetValue(key + "." + PluralCategory(English, count), out text) ? text : key;
    }

    /// <summary>The CLDR plural category of a whole number in a culture's language.</summary>
    internal static string PluralCategory(CultureInfo culture, long count)
    {
        var n = Math.Abs(count);
        switch (culture.TwoLetterISOLanguageName)
        {
            case "zh" or "ja":
                return "other";
            case "fr" or "hi":
                return n <= 1 ? "one" : "other";
            case "pt":
                // Brazilian Portuguese counts 0 as singular too; European Portuguese does not.
                return n == 1 || (n == 0 && culture.Name != "pt-PT") ? "one" : "other";
            case "pl":
                if (n == 1) return "one";
                return n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? "few" : "many";
            default:
                return n == 1 ? "one" : "other";
        }
    }

    private static IReadOnlyDictionary<string, string> Table(string code) => Tables.GetOrAdd(code, Load);

    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream(ResourcePrefix + code + ".json");
        if (stream is null) return table;
        using var document = JsonDocument.Parse(stream);
        foreach (var entry in document.RootElement.EnumerateObject())
        {
            if (entry.Value.ValueKind == JsonValueKind.Object)
            {
                foreach (var form in entry.Value.EnumerateObject())
                    table[entry.Name + "." + form.Name] = form.Value.GetString() ?? string.Empty;
            }
            else
            {
                table[entry.Name] = entry.Value.GetString() ?? string.Empty;
            }
        }
        return table;
    }

    public static string AboutCopied => Get(nameof(AboutCopied));
    public static string AboutLicenseImportFilter => Get(nameof(AboutLicenseImportFilter));
    public static string AboutLicenseImportTitle => Get(nameof(AboutLicenseImportTitle));
    public static string AvifCodecMissingHint => Get(nameof(AvifCodecMissingHint));
    public static string BelongsToBestShot => Get(nameof(BelongsToBestShot));
    public static string BestShot => Get(nameof(BestShot));
    public static string BetterThanBest => Get(nameof(BetterThanBest));
    public static string Cancel => Get(nameof(Cancel));
    public static string CompareGroup => Get(nameof(CompareGroup));
    public static string CompareWindowTitle => Get(nameof(CompareWindowTitle));
    public static string CompareWithBest => Get(nameof(CompareWithBest));
    public static string CsvHeader => Get(nameof(CsvHeader));
    public static string CsvKeep => Get(nameof(CsvKeep));
    public static string CsvRemove => Get(nameof(CsvRemove));
    public static string CsvUndecided => Get(nameof(CsvUndecided));
    public static string DecodeFailedHint => Get(nameof(DecodeFailedHint));
    public static string DestinationChosenFolder => Get(nameof(DestinationChosenFolder));
    public static string DestinationQuarantine => Get(nameof(DestinationQuarantine));
    public static string DestinationTrash => Get(nameof(DestinationTrash));
    public static string DetailFaces => Get(nameof(DetailFaces));
    public static string DetailFacesNone => Get(nameof(DetailFacesNone));
    public static string DetailFacesValue => Get(nameof(DetailFacesValue));
    public static string DetailFacesValueTop => Get(nameof(DetailFacesValueTop));
    public static string DistanceBits => Get(nameof(DistanceBits));
    public static string DuelAllDone => Get(nameof(DuelAllDone));
    public static string DuelProgress => Get(nameof(DuelProgress));
    public static string DuelSummary => Get(nameof(DuelSummary));
    public static string DuelWindowTitle => Get(nameof(DuelWindowTitle));
    public static string FavoriteAdd => Get(nameof(FavoriteAdd));
    public static string FavoriteRemove => Get(nameof(FavoriteRemove));
    public static string FavoritesCount => Get(nameof(FavoritesCount));
    public static string FlagBlurry => Get(nameof(FlagBlurry));
    public static string FlagExactOnly => Get(nameof(FlagExactOnly));
    public static string FlagExifThumb => Get(nameof(FlagExifThumb));
    public static string FlagNetworkDrive => Get(nameof(FlagNetworkDrive));
    public static string FlagNoExif => Get(nameof(FlagNoExif));
    public static string FlagOverexposed => Get(nameof(FlagOverexposed));
    public static string FlagUndecodable => Get(nameof(FlagUndecodable));
    public static string FlagUnderexposed => Get(nameof(FlagUnderexposed));
    public static string GuardFileGone => Get(nameof(GuardFileGone));
    public static string GuardLastImage => Get(nameof(GuardLastImage));
    public static string GuardNoTrashHere => Get(nameof(GuardNoTrashHere));
    public static string GuardNoTrashOnVolume => Get(nameof(GuardNoTrashOnVolume));
    public static string GuardPairPart1 => Get(nameof(GuardPairPart1));
    public static string GuardPairPart2 => Get(nameof(GuardPairPart2));
    public static string HasSecondCopy => Get(nameof(HasSecondCopy));
    public static string JpegXlMissingHint => Get(nameof(JpegXlMissingHint));
    public static string KindBurst => Get(nameof(KindBurst));
    public static string KindBurstHint => Get(nameof(KindBurstHint));
    public static string KindBurstLong => Get(nameof(KindBurstLong));
    public static string KindExact => Get(nameof(KindExact));
    public static string KindExactHint => Get(nameof(KindExactHint));
    public static string KindExactLong => Get(nameof(KindExactLong));
    public static string KindVisual => Get(nameof(KindVisual));
    public static string KindVisualHint => Get(nameof(KindVisualHint));
    public static string KindVisualLong => Get(nameof(KindVisualLong));
    public static string LibraryNotOpen => Get(nameof(LibraryNotOpen));
    public static string MarkedOf => Get(nameof(MarkedOf));
    public static string NoDecoderHint => Get(nameof(NoDecoderHint));
    public static string NoShotDate => Get(nameof(NoShotDate));
    public static string NothingMarkedShort => Get(nameof(NothingMarkedShort));
    public static string OnlyOnceLong => Get(nameof(OnlyOnceLong));
    public static string Orient180 => Get(nameof(Orient180));
    public static string Orient90Ccw => Get(nameof(Orient90Ccw));
    public static string Orient90Cw => Get(nameof(Orient90Cw));
    public static string OrientFlip270 => Get(nameof(OrientFlip270));
    public static string OrientFlip90 => Get(nameof(OrientFlip90));
    public static string OrientFlipH => Get(nameof(OrientFlipH));
    public static string OrientFlipV => Get(nameof(OrientFlipV));
    public static string OrientNormal => Get(nameof(OrientNormal));
    public static string OrientUnknown => Get(nameof(OrientUnknown));
    public static string PairedWith => Get(nameof(PairedWith));
    public static string QualityOfHundred => Get(nameof(QualityOfHundred));
    public static string RawCodecMissingHint => Get(nameof(RawCodecMissingHint));
    public static string RawExposure => Get(nameof(RawExposure));
    public static string ReversalManifest => Get(nameof(ReversalManifest));
    public static string ReversalNothingTaken => Get(nameof(ReversalNothingTaken));
    public static string ReversalPermanent => Get(nameof(ReversalPermanent));
    public static string ReversalSystemTrash => Get(nameof(ReversalSystemTrash));
    public static string RowAnalysis => Get(nameof(RowAnalysis));
    public static string RowAperture => Get(nameof(RowAperture));
    public static string RowCamera => Get(nameof(RowCamera));
    public static string RowDimensions => Get(nameof(RowDimensions));
    public static string RowDistanceToBest => Get(nameof(RowDistanceToBest));
    public static string RowExposure => Get(nameof(RowExposure));
    public static string RowFlags => Get(nameof(RowFlags));
    public static string RowFocalLength => Get(nameof(RowFocalLength));
    public static string RowFolder => Get(nameof(RowFolder));
    public static string RowFormat => Get(nameof(RowFormat));
    public static string RowIso => Get(nameof(RowIso));
    public static string RowOrientation => Get(nameof(RowOrientation));
    public static string RowQuality => Get(nameof(RowQuality));
    public static string RowSharpness => Get(nameof(RowSharpness));
    public static string RowShutter => Get(nameof(RowShutter));
    public static string RowSize => Get(nameof(RowSize));
    public static string RowTaken => Get(nameof(RowTaken));
    public static string SharpnessSameAsBest => Get(nameof(SharpnessSameAsBest));
    public static string SharpnessSharper => Get(nameof(SharpnessSharper));
    public static string SharpnessSofter => Get(nameof(SharpnessSofter));
    public static string SplashLibrary => Get(nameof(SplashLibrary));
    public static string StageMetadata => Get(nameof(StageMetadata));
    public static string StageNone => Get(nameof(StageNone));
    public static string StageSemantic => Get(nameof(StageSemantic));
    public static string StageSignature => Get(nameof(StageSignature));
    public static string StateInQuarantine => Get(nameof(StateInQuarantine));
    public static string StateInTrash => Get(nameof(StateInTrash));
    public static string StatsAllLibraries => Get(nameof(StatsAllLibraries));
    public static string StatsCleaningSince => Get(nameof(StatsCleaningSince));
    public static string StatsCountingNotYet => Get(nameof(StatsCountingNotYet));
    public static string StatsCountingSince => Get(nameof(StatsCountingSince));
    public static string StatsEmptyLibrary => Get(nameof(StatsEmptyLibrary));
    public static string StatsFreed => Get(nameof(StatsFreed));
    public static string StatsFreedPerMonth => Get(nameof(StatsFreedPerMonth));
    public static string StatsHotspotCount => Get(nameof(StatsHotspotCount));
    public static string StatsInQuarantine => Get(nameof(StatsInQuarantine));
    public static string StatsInTrash => Get(nameof(StatsInTrash));
    public static string StatsNoCamera => Get(nameof(StatsNoCamera));
    public static string StatsNoDate => Get(nameof(StatsNoDate));
    public static string StatsNothingCleanedYet => Get(nameof(StatsNothingCleanedYet));
    public static string StatsOther => Get(nameof(StatsOther));
    public static string StatsPhotos => Get(nameof(StatsPhotos));
    public static string StatsQuarantineHint => Get(nameof(StatsQuarantineHint));
    public static string StatsResetConfirm => Get(nameof(StatsResetConfirm));
    public static string StatsResetDone => Get(nameof(StatsResetDone));
    public static string StatsResetHint => Get(nameof(StatsResetHint));
    public static string StatsResetTitle => Get(nameof(StatsResetTitle));
    public static string StatsRestored => Get(nameof(StatsRestored));
    public static string StatsSpan => Get(nameof(StatsSpan));
    public static string StatsSpanNoDates => Get(nameof(StatsSpanNoDates));
    public static string StatsTabBalance => Get(nameof(StatsTabBalance));
    public static string StatsTabCleanup => Get(nameof(StatsTabCleanup));
    public static string StatsTabCollection => Get(nameof(StatsTabCollection));
    public static string StatsTabHabits => Get(nameof(StatsTabHabits));
    public static string StatsWithoutExif => Get(nameof(StatsWithoutExif));
    public static string Stays => Get(nameof(Stays));
    public static string SystemCodecMissingHint => Get(nameof(SystemCodecMissingHint));
    public static string ThumbLoading => Get(nameof(ThumbLoading));
    public static string ThumbNoPreview => Get(nameof(ThumbNoPreview));
    public static string ThumbUnreadable => Get(nameof(ThumbUnreadable));
    public static string TrashUnavailableFor => Get(nameof(TrashUnavailableFor));
    public static string UnderOneSecond => Get(nameof(UnderOneSecond));
    public static string UndoErrorLine => Get(nameof(UndoErrorLine));
    public static string UndoFileMoved => Get(nameof(UndoFileMoved));
    public static string UndoManual => Get(nameof(UndoManual));
    public static string UndoManualLine => Get(nameof(UndoManualLine));
    public static string UndoNoAction => Get(nameof(UndoNoAction));
    public static string UndoNothingTaken => Get(nameof(UndoNothingTaken));
    public static string UndoTargetExists => Get(nameof(UndoTargetExists));
    public static string Unknown => Get(nameof(Unknown));
    public static string WillBeRemoved => Get(nameof(WillBeRemoved));
    public static string WordBalanced => Get(nameof(WordBalanced));
    public static string WordDifficult => Get(nameof(WordDifficult));
    public static string WordGood => Get(nameof(WordGood));
    public static string WordNotMeasured => Get(nameof(WordNotMeasured));
    public static string WordShaky => Get(nameof(WordShaky));
    public static string WordSharp => Get(nameof(WordSharp));
    public static string WordSoft => Get(nameof(WordSoft));
    public static string WordUsable => Get(nameof(WordUsable));
    public static string WordVerySharp => Get(nameof(WordVerySharp));
    public static string WorseThanBest => Get(nameof(WorseThanBest));

    public static string ConfirmExport(int count) => Plural(nameof(ConfirmExport), count);
    public static string ConfirmQuarantine(int count) => Plural(nameof(ConfirmQuarantine), count);
    public static string ConfirmRelocate(int count) => Plural(nameof(ConfirmRelocate), count);
    public static string ConfirmTrash(int count) => Plural(nameof(ConfirmTrash), count);
    public static string FolderTileLimit(int total) => Plural(nameof(FolderTileLimit), total);
    public static string GroupSubtitle(int count) => Plural(nameof(GroupSubtitle), count);
    public static string GuardGroupSkipped(int memberCount) => Plural(nameof(GuardGroupSkipped), memberCount);
    public static string GuardSkippedCount(int count) => Plural(nameof(GuardSkippedCount), count);
    public static string StatsScanRuns(long runs) => Plural(nameof(StatsScanRuns), runs);
    public static string StatsSessions(int sessions) => Plural(nameof(StatsSessions), sessions);
}
