/*
 * Turns precomputed statistics (cleanup balance, lifetime scan totals, monthly history, per-year
 * and per-format counts, cameras, duplicate groups, folder hotspots, exposure buckets and an
 * all-libraries summary) into display strings, table rows and LiveCharts series and axes. All of
 * them are built once in the constructor. Each section gets a Has flag so the view can hide it
 * when there is no data. The four pages are identified by their localized tab titles: SelectedTab
 * drives the Is…Page flags, and RefreshText carries the selection across a language change. The
 * private helpers below share one palette so that rings and columns look the same.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Statistics;
using SkiaSharp;

namespace Tordavan.App.ViewModels;

/// <summary>
/// Die Statistik hat ihren eigenen Bestand – eine Liste von Sicht-Streifen ergibt noch kein
/// Ereignisprotokoll. Sie liest daher die Programmdaten, nicht das Geöffnete.
/// </summary>
public sealed class StatisticsViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed palette used by the charts. Balance slices and the column charts pick these colours by
    /// name, while other rings take them from Wheel by slice index.
    /// </summary>
    private static readonly SKColor Accent = new(0x34, 0xB7, 0xCE);
    private static readonly SKColor Amber = new(0xE2, 0xA9, 0x4F);
    private static readonly SKColor Rose = new(0xE0, 0x6B, 0xA8);
    private static readonly SKColor Violet = new(0x8B, 0x7B, 0xE8);
    private static readonly SKColor Keeper = new(0x5C, 0xCB, 0x8E);
    private static readonly SKColor Muted = new(0x8A, 0x93, 0x9E);
    private static readonly SKColor Faint = new(0x63, 0x6C, 0x77);
    /// <summary>
    /// The Ring overload picks Wheel[i % Wheel.Length], so colours repeat after six slices. Index 6
    /// gives 6 % 6 = 0, which is Accent again. That is the colour a seventh "other" slice from
    /// Top(keep: 6) gets.
    /// </summary>
    private static readonly SKColor[] Wheel = [Accent, Amber, Rose, Violet, Keeper, Muted];

    /// <summary>
    /// Holds the localized tab title itself, not an index. The page flags compare against it.
    /// </summary>
    private string _selectedTab;

    public StatisticsViewModel(
        CleanupBalance balance,
        LifetimeTotals lifetime,
        IReadOnlyList<MonthlyCleanup> history,
        IReadOnlyList<YearCount> years,
        IReadOnlyList<FormatShare> formats,
        IReadOnlyList<NamedCount> cameras,
        CollectionSpan span,
        IReadOnlyList<GroupKindShare> groupKinds,
        IReadOnlyList<FolderHotspot> hotspots,
        IReadOnlyList<Bucket> focalLengths,
        IReadOnlyList<Bucket> isoValues,
        IReadOnlyList<Bucket> apertures,
        IReadOnlyList<Bucket> hours,
        AllLibraries all)
    {
        // Only these three arguments are checked here. They are the ones read through members
        // right at the start of their sections.
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(balance);
        ArgumentNullException.ThrowIfNull(span);
        Tabs = [
            Strings.StatsTabBalance,
            Strings.StatsTabCollection,
            Strings.StatsTabCleanup,
            Strings.StatsTabHabits,
        ];
        // The view opens on the balance page.
        _selectedTab = Strings.StatsTabBalance;

        HasAllLibraries = all.WorthShowing;
        AllLibrariesText = string.Format(
            NumberFormat.Current, Strings.StatsAllLibraries,
            NumberFormat.Count(all.Libraries), NumberFormat.Count(all.Files), ByteFormat.Humanize(all.Bytes));
        // At most twelve format rows, taken in the order the summary supplies them.
        AllFormatRows = [.. all.Formats.Take(12).Select(f => Row(f.Label, f.Count, f.Bytes))];

        ScannedText = NumberFormat.Count(lifetime.FilesScanned);
        // A missing first-scan time selects a fixed "not yet" text. Otherwise the stored time is
        // shown as a local date.
        CountingSince = lifetime.CountingSince is { } scan
            ? string.Format(NumberFormat.Current, Strings.StatsCountingSince, NumberFormat.Date(scan.ToLocalTime()))
            : Strings.StatsCountingNotYet;
        // The format string itself is chosen by the run count through StatsScanRuns. The same
        // count is then inserted into it.
        ScanRunsText = string.Format(
            NumberFormat.Current, Strings.StatsScanRuns(lifetime.ScanRuns), NumberFormat.Count(lifetime.ScanRuns));

        FreedText = ByteFormat.Humanize(balance.TrulyFreedBytes);
        QuarantinedText = ByteFormat.Humanize(balance.QuarantinedBytes);
        TrashedText = ByteFormat.Humanize(balance.TrashedBytes);
        RestoredText = ByteFormat.Humanize(balance.RestoredBytes);
        CleanedSince = balance.FirstAction is { } first
            ? string.Format(NumberFormat.Current, Strings.StatsCleaningSince, NumberFormat.Date(first.ToLocalTime()))
            : Strings.StatsNothingCleanedYet;
        SessionsText = string.Format(
            NumberFormat.Current, Strings.StatsSessions(balance.SessionCount),
            NumberFormat.Count(balance.SessionCount), ByteFormat.Humanize(balance.LargestSessionBytes));

        BalanceRows =
        [
            Row(Strings.StatsFreed, balance.FreedCount, balance.FreedBytes),
            Row(Strings.StatsInTrash, balance.TrashedCount, balance.TrashedBytes),
            Row(Strings.StatsInQuarantine, balance.QuarantinedCount, balance.QuarantinedBytes),
            Row(Strings.StatsRestored, balance.RestoredCount, balance.RestoredBytes),
        ];
        // The ring shows freed, trashed and quarantined bytes in fixed colours. Restored bytes
        // appear only in the rows. Ring drops any zero-byte slice, so an empty trash leaves just
        // the other parts.
        BalanceSeries = Ring(
            true,
            (Strings.StatsFreed, balance.FreedBytes, Keeper),
            (Strings.StatsInTrash, balance.TrashedBytes, Amber),
            (Strings.StatsInQuarantine, balance.QuarantinedBytes, Accent));
        // Visibility follows HandledBytes, not the sum of the ring slices.
        HasBalance = balance.HandledBytes > 0;
        HasPending = balance.QuarantinedBytes > 0;
        PendingHint = string.Format(
            NumberFormat.Current, Strings.StatsQuarantineHint, ByteFormat.Humanize(balance.QuarantinedBytes));

        // Values and axis labels come from the same history list in the same order, so column i
        // lines up with month label i. Tooltips show bytes because alsGroesse is true.
        HistorySeries = Columns(history.Select(m => (double)m.Bytes).ToArray(), Accent, Strings.StatsFreedPerMonth, alsGroesse: true);
        HistoryAxis = Axis(history.Select(m => NumberFormat.MonthYear(m.Start)).ToArray());
        HasHistory = history.Count > 0;

        // There are three cases. An empty library gets its own text. With both oldest and newest
        // dates it shows total, distinct days and the local years. Without dates it shows only the
        // total.
        SpanText = span.Total == 0
            ? Strings.StatsEmptyLibrary
            : span.Oldest is { } oldest && span.Newest is { } newest
                ? string.Format(NumberFormat.Current, Strings.StatsSpan,
                    NumberFormat.Count(span.Total), NumberFormat.Count(span.DistinctDays),
                    oldest.ToLocalTime().Year, newest.ToLocalTime().Year)
                : string.Format(NumberFormat.Current, Strings.StatsSpanNoDates, NumberFormat.Count(span.Total));
        // The zero-total guard avoids dividing by zero. For example, 50 of 200 files without EXIF
        // gives 100.0 * 50 / 200 = 25.0.
        ForeignText = string.Format(
            NumberFormat.Current, Strings.StatsWithoutExif, NumberFormat.Count(span.WithoutExif),
            span.Total == 0 ? 0 : 100.0 * span.WithoutExif / span.Total);
        YearSeries = Columns(years.Select(y => (double)y.Count).ToArray(), Accent, Strings.StatsPhotos);
        // A null year becomes the "no date" label. The invariant culture keeps a year like 2019
        // free of digit grouping.
        YearAxis = Axis(years.Select(y => y.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? Strings.StatsNoDate).ToArray());
        HasYears = years.Count > 0;

        // HasFormats uses the summed counts, so a list holding only zero-count formats still hides
        // the section.
        var formatTotal = formats.Sum(f => f.Count);
        FormatRows = [.. formats.Select(f => Row(f.Label, f.Count, f.Bytes))];
        // The ring shows the six largest formats plus an "other" slice, while FormatRows lists
        // every format.
        FormatSeries = Ring([.. Top(formats.Select(f => (f.Label, (long)f.Count)), keep: 6)], alsGroesse: false);
        HasFormats = formatTotal > 0;
        // Only the first ten cameras in supplied order become rows, but HasCameras looks at the
        // full list.
        CameraRows = [.. cameras.Take(10).Select(c => Row(c.Name, c.Count, c.Bytes))];
        HasCameras = cameras.Count > 0;

        // Visibility depends on reclaimable bytes summed over all kinds, not on how many kinds
        // exist.
        var reclaimableTotal = groupKinds.Sum(g => g.ReclaimableBytes);
        GroupRows = [.. groupKinds.Select(g => Row(Label(g.Kind), g.Files, g.ReclaimableBytes))];
        GroupSeries = Ring([.. groupKinds.Select(g => (Label(g.Kind), g.ReclaimableBytes))], alsGroesse: true);
        HasGroups = reclaimableTotal > 0;

        // Hotspot rows are the only rows that pass a non-zero fourth value (h.Share). Row always
        // passes 0.
        HotspotRows = [.. hotspots.Select(h => new StatRow(
            Shorten(h.Path),
            string.Format(NumberFormat.Current, Strings.StatsHotspotCount,
                NumberFormat.Count(h.Redundant), NumberFormat.Count(h.Files)),
            ByteFormat.Humanize(h.ReclaimableBytes),
            h.Share))];
        HasHotspots = hotspots.Count > 0;

        FocalSeries = Columns(focalLengths.Select(b => (double)b.Count).ToArray(), Violet, Strings.StatsPhotos);
        FocalAxis = Axis(focalLengths.Select(b => b.Label).ToArray());
        HasFocal = focalLengths.Count > 0;

        IsoSeries = Columns(isoValues.Select(b => (double)b.Count).ToArray(), Amber, Strings.StatsPhotos);
        IsoAxis = Axis(isoValues.Select(b => b.Label).ToArray());
        HasIso = isoValues.Count > 0;

        ApertureSeries = Columns(apertures.Select(b => (double)b.Count).ToArray(), Rose, Strings.StatsPhotos);
        ApertureAxis = Axis(apertures.Select(b => b.Label).ToArray());
        HasAperture = apertures.Count > 0;

        HourSeries = Columns(hours.Select(b => (double)b.Count).ToArray(), Keeper, Strings.StatsPhotos);
        HourAxis = Axis(hours.Select(b => b.Label).ToArray());
        HasHours = hours.Count > 0;

        // The habits page has content if any one of the four distributions has buckets.
        HasHabits = HasFocal || HasIso || HasAperture || HasHours;

        // Shared value axes for the column charts: one for plain counts, one whose labels are
        // formatted as byte sizes.
        CountAxis = [new Axis { LabelsPaint = new SolidColorPaint(Faint), TextSize = 11, SeparatorsPaint = new SolidColorPaint(new SKColor(0x33, 0x38, 0x3F)) { StrokeThickness = 1 } }];
        ByteAxis = [new Axis
        {
            // MinStep 1 keeps separators from falling on fractions of a byte. The labeler
            // truncates each axis value to long before humanizing it.
            LabelsPaint = new SolidColorPaint(Faint), TextSize = 11,
            Labeler = wert => ByteFormat.Humanize((long)wert), MinStep = 1,
            SeparatorsPaint = new SolidColorPaint(new SKColor(0x33, 0x38, 0x3F)) { StrokeThickness = 1 },
        }];
    }

    /// <summary>
    /// Must run after the UI language changes. Without it, SelectedTab would hold an old-language
    /// title that matches none of the Is…Page comparisons.
    /// </summary>
    public void RefreshText()
    {
        // The tabs are read again in the new language and the selection keeps its page. The tab strip
        // takes the new list first (dropping its selection), then gets the page back.
        int page = Math.Max(0, Tabs.ToList().IndexOf(_selectedTab));
        Tabs = [Strings.StatsTabBalance, Strings.StatsTabCollection, Strings.StatsTabCleanup, Strings.StatsTabHabits];
        OnPropertyChanged(nameof(Tabs));
        // Sets the field directly, bypassing the setter. The empty-name notification that follows
        // covers SelectedTab and the page flags.
        _selectedTab = Tabs[page];
        OnPropertyChanged(string.Empty);
    }

    public IReadOnlyList<string> Tabs { get; private set; }

    public string SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Equal values return early, so rebinding the same tab raises no notifications.
            if (_selectedTab == value) return;
            _selectedTab = value;
            OnPropertyChanged();
            // The page flags are computed from SelectedTab, so each needs its own notification to
            // update.
            OnPropertyChanged(nameof(IsBalancePage));
            OnPropertyChanged(nameof(IsCollectionPage));
            OnPropertyChanged(nameof(IsCleanupPage));
            OnPropertyChanged(nameof(IsHabitsPage));
        }
    }

    /// <summary>
    /// These compare against the current language's tab texts; RefreshText moves SelectedTab into
    /// the new language.
    /// </summary>
    public bool IsBalancePage      => SelectedTab == Strings.StatsTabBalance;
    public bool IsCollectionPage   => SelectedTab == Strings.StatsTabCollection;
    public bool IsCleanupPage      => SelectedTab == Strings.StatsTabCleanup;
    public bool IsHabitsPage       => SelectedTab == Strings.StatsTabHabits;

    // ------------------------------------------------------- Reiter Aufgeräumt

    public string ScannedText { get; }
    public string CountingSince { get; }
    public string ScanRunsText { get; }
    public string FreedText { get; }
    public string QuarantinedText { get; }
    public string TrashedText { get; }
    public string RestoredText { get; }
    public string CleanedSince { get; }
    public string SessionsText { get; }
    public bool HasPending { get; }
    public string PendingHint { get; }

    // ------------------------------------------------------ Aller Bibliotheken

    /// <summary>Summe über alle Katalog-Einträge - aus der DB, nicht aus einem Lauf. Leer, wenn nichts vorliegt.</summary>
    public bool HasAllLibraries { get; }
    public string AllLibrariesText { get; }
    public IReadOnlyList<StatRow> AllFormatRows { get; }

    public IReadOnlyList<StatRow> BalanceRows { get; }
    public ISeries[] BalanceSeries { get; }
    public bool HasBalance { get; }

    public ISeries[] HistorySeries { get; }
    public Axis[] HistoryAxis { get; }
    public bool HasHistory { get; }

    // ------------------------------------------------------------ Reiter Collection
    public string SpanText { get; }
    public string ForeignText { get; }

    public ISeries[] YearSeries { get; }
    public Axis[] YearAxis { get; }
    public bool HasYears { get; }

    public IReadOnlyList<StatRow> FormatRows { get; }
    public ISeries[] FormatSeries { get; }
    public bool HasFormats { get; }

    public IReadOnlyList<StatRow> CameraRows { get; }
    public bool HasCameras { get; }

    public IReadOnlyList<StatRow> GroupRows { get; }
    public ISeries[] GroupSeries { get; }
    public bool HasGroups { get; }

    public IReadOnlyList<StatRow> HotspotRows { get; }
    public bool HasHotspots { get; }

    // ------------------------------------------------------------- Reiter Habits

    public ISeries[] FocalSeries { get; }
    public Axis[] FocalAxis { get; }
    public bool HasFocal { get; }

    public ISeries[] IsoSeries { get; }
    public Axis[] IsoAxis { get; }
    public bool HasIso { get; }

    public ISeries[] ApertureSeries { get; }
    public Axis[] ApertureAxis { get; }
    public bool HasAperture { get; }

    public ISeries[] HourSeries { get; }
    public Axis[] HourAxis { get; }
    public bool HasHours { get; }

    public bool HasHabits { get; }

    public Axis[] CountAxis { get; }
    public Axis[] ByteAxis { get; }

    // -------------------------------------------------------------- Bilder

    private static StatRow Row(string label, int count, long bytes) =>
        new(label, NumberFormat.Count(count), ByteFormat.Humanize(bytes), 0);

    /// <summary>Ringdiagramm aus benannten Stücken; leere fliegen heraus.</summary>
    private static ISeries[] Ring(bool alsGroesse, params (string Name, long Value, SKColor Color)[] slices)
    {
        // Only positive slices survive, and the percentage base sums just those. For slices of 3
        // GB and 1 GB, the tooltips read 75 % and 25 %.
        var live = slices.Where(s => s.Value > 0).ToArray();
        var summe = live.Sum(s => s.Value);
        return live.Select(s => new PieSeries<long>
        {
            Values = [s.Value],
            Name = s.Name,
            Fill = new SolidColorPaint(s.Color),
            Stroke = null,
            MaxRadialColumnWidth = 44,
            // Fester Durchmesser - gewinnt die Beschriftung, springt der Ring mit jeder Anzahl.
            DataLabelsPaint = null,
            ToolTipLabelFormatter = _ =>
            {
                // Each tooltip captures its own slice value and the shared sum. alsGroesse chooses
                // byte or count formatting.
                var wert = alsGroesse ? ByteFormat.Humanize(s.Value) : NumberFormat.Count(s.Value);
                // A non-positive total shows the bare value without a percentage.
                return summe <= 0 ? wert : $"{wert} · {NumberFormat.Percent((double)s.Value / summe)}";
            },
        }).ToArray();
    }

    /// <summary>
    /// Colours are assigned by position before Ring filters out empty slices, so an item's colour
    /// does not depend on which other slices are empty.
    /// </summary>
    private static ISeries[] Ring(IReadOnlyList<(string Name, long Value)> slices, bool alsGroesse) =>
        Ring(alsGroesse, [.. slices.Select((s, i) => (s.Name, s.Value, Wheel[i % Wheel.Length]))]);

    /// <summary>Die größten behalten, den Rest zu „Sonstige" bündeln.</summary>
    private static IReadOnlyList<(string Name, long Value)> Top(IEnumerable<(string Label, long Count)> all, int keep)
    {
        // Drops zero counts and sorts largest first. Ties keep their input order because
        // OrderByDescending is stable.
        var sortiert = all.Where(x => x.Count > 0).OrderByDescending(x => x.Count).ToList();
        // With keep or fewer entries, nothing is bundled and no "other" slice appears.
        if (sortiert.Count <= keep) return sortiert;
        // For eight formats and keep 6, the last two counts are summed into one trailing "other"
        // entry, giving seven slices.
        var rest = sortiert.Skip(keep).Sum(x => x.Count);
        return [.. sortiert.Take(keep), (Strings.StatsOther, rest)];
    }

    /// <summary>
    /// Builds one column series. Tooltips cast the plotted double back to long and format it either
    /// as bytes or as a count.
    /// </summary>
    private static ISeries[] Columns(double[] values, SKColor color, string name, bool alsGroesse = false) =>
        [new ColumnSeries<double>
        {
            Values = values,
            Name = name,
            Fill = new SolidColorPaint(color),
            Stroke = null,
            Padding = 3,
            Rx = 2, Ry = 2,
            YToolTipLabelFormatter = alsGroesse
                ? punkt => ByteFormat.Humanize((long)punkt.Coordinate.PrimaryValue)
                : punkt => NumberFormat.Count((long)punkt.Coordinate.PrimaryValue),
        }];

    private static Axis[] Axis(string[] labels) =>
        [new Axis
        {
            Labels = labels,
            LabelsPaint = new SolidColorPaint(Muted),
            TextSize = 11,
            SeparatorsPaint = null,
            LabelsRotation = labels.Length > 12 && labels.Any(l => l.Length > 4) ? 45 : 0,
        }];

    /// <summary>
    /// Unknown kinds fall back to the enum member's name, so a new kind still gets a label.
    /// </summary>
    private static string Label(GroupKind kind) => kind switch
    {
        GroupKind.ExactDuplicate => Strings.KindExact,
        GroupKind.VisualDuplicate => Strings.KindVisual,
        GroupKind.Burst => Strings.KindBurst,
        _ => kind.ToString(),
    };

    /// <summary>Die letzten zwei Ordner genügen zur Wiedererkennung.</summary>
    private static string Shorten(string path)
    {
        // Splits on both separator characters. Paths with two pieces or fewer come back unchanged.
        // For example, D:\Photos\2019\Summer becomes "…\2019\Summer".
        if (string.IsNullOrEmpty(path)) return path;
        var stuecke = path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return stuecke.Length <= 2 ? path : "…" + Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar, stuecke.TakeLast(2));
    }
}
