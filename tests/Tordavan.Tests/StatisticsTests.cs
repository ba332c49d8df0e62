using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveChartsCore.SkiaSharpView.Avalonia;
using SkiaSharp;
using Tordavan.App.Localization;
using Tordavan.App.Services;
using Tordavan.App.ViewModels;
using Tordavan.App.Views;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Xunit;

namespace Tordavan.Tests;

/// <summary>The statistics window over a library that was analysed and cleaned up through LibraryService.</summary>
[Collection(HomeEnvironment.Name)]
public sealed class StatisticsTests : IDisposable
{
    static readonly string[] Variables = ["HOME", "XDG_DATA_HOME", "TORDAVAN_DB"];
    readonly string _dir = Directory.CreateTempSubdirectory("tordavan-stats-").FullName;
    readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    readonly List<IDisposable> _open = [];

    public StatisticsTests()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(_dir, "home")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        Environment.SetEnvironmentVariable("TORDAVAN_DB", Path.Combine(_dir, "db", "library.db"));
    }

    public void Dispose()
    {
        AppLanguage.Current = Language.English;
        _open.ForEach(o => o.Dispose());
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_dir, recursive: true);
    }

    static SKBitmap Picture(int width, int height, bool other)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { IsAntialias = true };
        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(other ? 0 : width, height),
            other ? [SKColors.Navy, SKColors.Orange] : [SKColors.White, SKColors.DarkGreen], SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, width, height, paint);
        paint.Shader = null;
        float s = width / 640f;
        paint.Color = other ? SKColors.Yellow : SKColors.Red;
        canvas.DrawCircle((other ? 470 : 200) * s, (other ? 330 : 180) * s, 90 * s, paint);
        paint.Color = SKColors.Black;
        canvas.DrawRect((other ? 40 : 380) * s, (other ? 40 : 250) * s, 180 * s, 150 * s, paint);
        return bitmap;
    }

    /// <summary>APP1 with Make, and an Exif IFD with FNumber 2.8, ISO 200, the shot time and 50 mm.</summary>
    static byte[] Exif(string make, string taken)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Entry(ushort tag, ushort type, uint count, uint value)
        {
            w.Write(tag); w.Write(type); w.Write(count);
            if (type == 3) { w.Write((ushort)value); w.Write((ushort)0); } else w.Write(value);
        }
        uint makeAt = 8 + 30, exifAt = makeAt + (uint)make.Length + 1, dataAt = exifAt + 54;
        w.Write("II"u8); w.Write((ushort)42); w.Write(8u);
        w.Write((ushort)2);
        Entry(0x010F, 2, (uint)make.Length + 1, makeAt);
        Entry(0x8769, 4, 1, exifAt);
        w.Write(0u);
        w.Write(Encoding.ASCII.GetBytes(make + "\0"));
        w.Write((ushort)4);
        Entry(0x829D, 5, 1, dataAt);
        Entry(0x8827, 3, 1, 200);
        Entry(0x9003, 2, 20, dataAt + 16);
        Entry(0x920A, 5, 1, dataAt + 8);
        w.Write(0u);
        w.Write(28u); w.Write(10u); w.Write(50u); w.Write(1u);
        w.Write(Encoding.ASCII.GetBytes(taken + "\0"));
        byte[] tiff = ms.ToArray();
        int length = 2 + 6 + tiff.Length;
        return [0xFF, 0xE1, (byte)(length >> 8), (byte)length, .. "Exif\0\0"u8, .. tiff];
    }

    /// <summary>A photo with an exact copy and a smaller copy, and one other picture; analysed, then every
    /// non-keeper removed to <paramref name="kind"/>. Returns the library and the removed bytes.</summary>
    internal async Task<(LibraryService Library, long Removed)> CleanedLibrary(ActionKind kind)
    {
        string photos = Path.Combine(_dir, "photos"), copies = Path.Combine(photos, "copies");
        Directory.CreateDirectory(copies);
        using (var picture = Picture(640, 480, other: false))
        {
            byte[] jpeg = picture.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
            byte[] tagged = [.. jpeg[..2], .. Exif("Canon", "2021:06:05 14:30:00"), .. jpeg[2..]];
            File.WriteAllBytes(Path.Combine(photos, "beach.jpg"), tagged);
            File.WriteAllBytes(Path.Combine(copies, "beach.jpg"), tagged);
            using var small = picture.Resize(new SKImageInfo(320, 240), SKFilterQuality.High);
            File.WriteAllBytes(Path.Combine(copies, "beach-small.jpg"), small.Encode(SKEncodedImageFormat.Jpeg, 70).ToArray());
        }
        using (var other = Picture(400, 300, other: true))
            File.WriteAllBytes(Path.Combine(photos, "forest.png"), other.Encode(SKEncodedImageFormat.Png, 100).ToArray());

        var library = new LibraryService();
        _open.Add(library);
        await library.OpenAsync();
        await library.AnalyzeAsync([photos], AnalysisStage.Signature, false, null, default);
        var groups = (await library.LoadAsync()).Groups;
        var approved = groups.SelectMany(g => g.Members.Where(m => m.Id != g.KeeperId)).DistinctBy(m => m.Id).ToList();
        Assert.Equal(2, approved.Count);
        await library.ExecuteAsync(approved, kind, null, default);
        return (library, approved.Sum(m => m.SizeBytes));
    }

    /// <summary>Opens the window the way the main window does and waits until it shows.</summary>
    internal static async Task<StatisticsWindow> Open(LibraryService library)
    {
        var owner = new Window();
        owner.Show();
        _ = StatisticsWindow.OpenAsync(library, owner);
        return (StatisticsWindow)await Until(() => owner.OwnedWindows.FirstOrDefault());
    }

    static async Task<T> Until<T>(Func<T?> find) where T : class
    {
        for (int i = 0; i < 500; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (find() is { } found) return found;
            await Task.Delay(10);
        }
        throw new TimeoutException();
    }

    /// <summary>Selects a tab through the tab strip and returns the texts and charts now shown.</summary>
    internal static (List<string> Texts, List<CartesianChart> Charts) ShowTab(Window window, int tab)
    {
        window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Classes.Contains("segments")).SelectedIndex = tab;
        return Shown(window);
    }

    static (List<string> Texts, List<CartesianChart> Charts) Shown(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        var shown = window.GetVisualDescendants().OfType<Control>().Where(c => c.IsEffectivelyVisible).ToList();
        return (shown.OfType<TextBlock>().Select(t => t.Text ?? "").Where(t => t.Length > 0).ToList(),
            shown.OfType<CartesianChart>().ToList());
    }

    static double Total(CartesianChart chart) => chart.Series.Sum(s => s.Values!.Cast<double>().Sum());

    [AvaloniaFact]
    public async Task EveryTabShowsTheFiguresOfTheLibraryAndTheStore()
    {
        var (library, removed) = await CleanedLibrary(ActionKind.Quarantine);
        var window = await Open(library);
        var model = Assert.IsType<StatisticsViewModel>(window.DataContext);

        var (balance, charts) = ShowTab(window, 0);
        Assert.Contains("4", balance);                                // photos scanned
        Assert.Contains(Strings.StatsInQuarantine, balance);
        Assert.Contains(ByteFormat.Humanize(removed), balance);
        Assert.Equal(removed, Total(Assert.Single(charts)));           // freed per month
        Assert.DoesNotContain(Loc.Text("StatsNothingYet"), balance);

        var (collection, yearChart) = ShowTab(window, 1);
        Assert.Contains(string.Format(NumberFormat.Current, Strings.StatsSpan, "4", "1", 2021, 2021), collection);
        Assert.Contains("Canon", collection);
        Assert.Contains(Strings.StatsNoCamera, collection);
        Assert.Contains("PNG", collection);
        Assert.Equal(4, Total(Assert.Single(yearChart)));
        Assert.Contains("2021", Assert.Single(yearChart).XAxes.Single().Labels!);

        var (cleanup, _) = ShowTab(window, 2);
        Assert.Contains(Strings.KindExact, cleanup);
        Assert.Contains(Strings.KindVisual, cleanup);
        Assert.Contains(cleanup, t => t.EndsWith("photos" + Path.DirectorySeparatorChar + "copies"));
        Assert.Contains(string.Format(NumberFormat.Current, Strings.StatsHotspotCount, "2", "2"), cleanup);

        var (habits, habitCharts) = ShowTab(window, 3);
        Assert.Equal(4, habitCharts.Count);                            // focal length, ISO, aperture, hour
        Assert.All(habitCharts, c => Assert.Equal(2, Total(c)));       // the photo and its exact copy
        Assert.Contains("f/2.8–4", habitCharts[2].XAxes.Single().Labels!);
        Assert.Equal(2, model.HourSeries.Single().Values!.Cast<double>().ElementAt(14));

        // A language switch with the window open keeps the page and shows it in the new language.
        AppLanguage.Current = Language.German;
        var (german, _) = Shown(window);
        Assert.True(model.IsHabitsPage);
        Assert.Contains(Strings.StatsTabHabits, model.Tabs);
        Assert.Contains(Loc.Text("StatsAperture"), german);
    }

    [AvaloniaFact]
    public async Task ResetAsksFirstThenClearsTheStatisticsAndShowsTheEmptyState()
    {
        var (library, removed) = await CleanedLibrary(ActionKind.Trash);
        var window = await Open(library);
        Assert.Contains(ByteFormat.Humanize(removed), ShowTab(window, 0).Texts);

        async Task Confirm(string title)
        {
            var reset = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Strings.StatsResetTitle));
            reset.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var ask = await Until(() => window.OwnedWindows.FirstOrDefault());
            Assert.Equal(removed, (await library.LoadStatisticsAsync()).Balance.TrashedBytes);   // nothing cleared yet
            ask.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Strings.StatsResetConfirm))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => window.Title == title ? window : null);
        }
        // A reset that fails leaves the window open and says why.
        var real = window.ResetRequested;
        window.ResetRequested = () => Task.FromException(new IOException("disk full"));
        await Confirm("disk full");
        window.ResetRequested = real;
        await Confirm(Strings.StatsResetDone);

        var model = Assert.IsType<StatisticsViewModel>(window.DataContext);
        Assert.False(model.HasBalance || model.HasHistory);
        Assert.Equal("0", model.ScannedText);
        var (texts, charts) = ShowTab(window, 0);
        Assert.Contains(Loc.Text("StatsNothingYet"), texts);
        Assert.DoesNotContain(ByteFormat.Humanize(removed), texts);
        Assert.Empty(charts);
    }
}
