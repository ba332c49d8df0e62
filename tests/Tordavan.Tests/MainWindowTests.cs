using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Tordavan.App.Services;
using Tordavan.App.ViewModels;
using Tordavan.App.Views;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Xunit;
using IconControl = Tordavan.App.Controls.Icon;

namespace Tordavan.Tests;

/// <summary>The main window as the program opens it after the licence gate, on a folder of made pictures.</summary>
[Collection(HomeEnvironment.Name)]
public sealed class MainWindowTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tordavan-main-").FullName;
    private readonly string? _db = Environment.GetEnvironmentVariable("TORDAVAN_DB");
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly Language _language = AppLanguage.Current;

    public MainWindowTests()
    {
        Environment.SetEnvironmentVariable("TORDAVAN_DB", Path.Combine(_dir, "library.db"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_dir, "home"));
        AppLanguage.Current = Language.English;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TORDAVAN_DB", _db);
        Environment.SetEnvironmentVariable("HOME", _home);
        AppLanguage.Current = _language;
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private string Photos => Path.Combine(_dir, "photos");

    /// <summary>Two designs for one picture, a copy of it byte for byte, a smaller re-encoding and two shots of a burst.</summary>
    internal static void MakePhotos(string photos)
    {
        Directory.CreateDirectory(Path.Combine(photos, "copy"));
        using var beach = Picture(640, 480, 0);
        var jpeg = beach.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        File.WriteAllBytes(Path.Combine(photos, "beach.jpg"), jpeg);
        File.WriteAllBytes(Path.Combine(photos, "copy", "beach.jpg"), jpeg);
        using var small = beach.Resize(new SKImageInfo(320, 240), SKFilterQuality.High);
        File.WriteAllBytes(Path.Combine(photos, "beach-small.jpg"), small.Encode(SKEncodedImageFormat.Jpeg, 60).ToArray());
        for (int i = 1; i <= 2; i++)
        {
            using var shot = Picture(480, 360, i);
            File.WriteAllBytes(Path.Combine(photos, $"burst{i}.jpg"),
                WithExif(shot.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray(), $"2024:05:01 10:00:0{i}"));
        }
    }

    internal static SKBitmap Picture(int width, int height, int design)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { IsAntialias = true };
        SKColor[][] colors = [[SKColors.White, SKColors.DarkGreen], [SKColors.Navy, SKColors.Orange], [SKColors.Black, SKColors.Pink]];
        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(design == 1 ? 0 : width, height), colors[design], SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, width, height, paint);
        paint.Shader = null;
        float s = width / 640f;
        paint.Color = SKColors.Red;
        canvas.DrawCircle((200 + 250 * design) % 600 * s, (180 + 150 * design) % 460 * s, 90 * s, paint);
        paint.Color = design == 2 ? SKColors.White : SKColors.Black;
        canvas.DrawRect((380 - 170 * design) * s, (250 - 100 * design) * s, 180 * s, 150 * s, paint);
        return bitmap;
    }

    /// <summary>An APP1 segment with the camera's make and the time of the shot, after the JPEG's start marker.</summary>
    private static byte[] WithExif(byte[] jpeg, string taken)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Entry(ushort tag, ushort type, uint count, uint value) { w.Write(tag); w.Write(type); w.Write(count); w.Write(value); }
        w.Write("II"u8); w.Write((ushort)42); w.Write(8u);
        w.Write((ushort)2);
        Entry(0x010F, 2, 6, 38);   // Make at 38
        Entry(0x8769, 4, 1, 44);   // Exif IFD at 44
        w.Write(0u);
        w.Write("Canon\0"u8);
        w.Write((ushort)1);
        Entry(0x9003, 2, 20, 62);  // DateTimeOriginal at 62
        w.Write(0u);
        w.Write(Encoding.ASCII.GetBytes(taken + "\0"));
        var tiff = ms.ToArray();
        int length = 2 + 6 + tiff.Length;
        return [.. jpeg[..2], 0xFF, 0xE1, (byte)(length >> 8), (byte)length, .. "Exif\0\0"u8, .. tiff, .. jpeg[2..]];
    }

    internal static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 1500 && !condition(); i++) await Task.Delay(20);
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition());
    }

    internal static async Task<(MainWindow Window, MainWindowViewModel Model)> Open()
    {
        var window = await Tordavan.App.App.ShowMainWindowAsync(null);
        Dispatcher.UIThread.RunJobs();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    private async Task<(MainWindow Window, MainWindowViewModel Model)> OpenAnalysed()
    {
        MakePhotos(Photos);
        var (window, vm) = await Open();
        await vm.AddFolderCommand.ExecuteAsync(Photos);
        await vm.AnalyzeCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    internal static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    internal static IEnumerable<T> Inside<T>(Visual visual) => visual.GetVisualDescendants().OfType<T>();

    internal static List<Control> Items(ItemsControl list) =>
        [.. list.GetRealizedContainers().Select(c => c is ContentPresenter p ? p.Child! : c)];

    internal static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));

    /// <summary>The menu items of a control's context flyout, opened so they take its DataContext.</summary>
    internal static List<MenuItem> Menu(Control owner)
    {
        var flyout = (MenuFlyout)owner.ContextFlyout!;
        flyout.Hide();
        flyout.ShowAt(owner);
        Dispatcher.UIThread.RunJobs();
        return [.. flyout.Items.OfType<MenuItem>()];
    }

    internal static GroupViewModel VisualGroup(MainWindowViewModel vm) => vm.Groups.Single(g => g.Kind == GroupKind.VisualDuplicate);

    [AvaloniaFact]
    public async Task AScanFolderIsAddedAndRemovedAndAMissingOneShowsItsWarning()
    {
        Directory.CreateDirectory(Photos);
        var (window, vm) = await Open();
        // The after-gate method opened the library at TORDAVAN_DB and shows the main window.
        Assert.True(window.IsVisible && File.Exists(Path.Combine(_dir, "library.db")));
        await vm.AddFolderCommand.ExecuteAsync(Photos);
        await vm.AddFolderCommand.ExecuteAsync(Path.Combine(_dir, "unplugged"));
        Dispatcher.UIThread.RunJobs();

        var rows = Items(Named<ItemsControl>(window, "RootList"));
        Assert.Equal(2, rows.Count);
        Assert.Equal(new[] { false, true }, rows.Select(r => Inside<IconControl>(r).First().IsVisible));
        Assert.Contains(Inside<TextBlock>(rows[0]), t => t.Text == Photos);

        var remove = Inside<Button>(rows[1]).Single();
        remove.Command!.Execute(remove.CommandParameter);
        await Until(() => vm.Roots.Count == 1);
        Assert.Equal(new[] { Photos }, vm.Roots.Select(r => r.Path));
        window.Close();

        // The folders are the library's settings: the next start lists the one left.
        var (again, reopened) = await Open();
        Assert.Equal(new[] { Photos }, reopened.Roots.Select(r => r.Path));
        again.Close();
    }

    [AvaloniaFact]
    public async Task TheAnalysisShowsProgressCanBeCancelledAndListsTheGroupsWithCountAndKind()
    {
        MakePhotos(Photos);
        var (window, vm) = await Open();
        await vm.AddFolderCommand.ExecuteAsync(Photos);

        vm.AnalyzeCommand.Execute(null);
        Assert.True(vm.IsAnalyzing);
        vm.AnalyzeCancelCommand.Execute(null);
        await vm.AnalyzeCommand.ExecutionTask!;
        Assert.False(vm.IsAnalyzing);
        Assert.Equal("Cancelled", vm.ProgressText);
        Assert.Empty(vm.Groups);

        vm.DeepAnalysis = false;   // the quick pass: exact copies and bursts only
        await vm.AnalyzeCommand.ExecuteAsync(null);
        Assert.Equal(new[] { GroupKind.ExactDuplicate, GroupKind.Burst }, vm.Groups.Select(g => g.Kind).Order());

        vm.DeepAnalysis = true;
        await vm.AnalyzeCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.StartsWith("Completed", vm.ProgressText);
        Assert.Equal(new[] { GroupKind.ExactDuplicate, GroupKind.VisualDuplicate, GroupKind.Burst }, vm.Groups.Select(g => g.Kind).Order());

        var rows = Items(Named<ListBox>(window, "GroupList"));
        Assert.Equal(3, rows.Count);
        foreach (var (row, group) in rows.Zip(vm.Groups))
        {
            var texts = Inside<TextBlock>(row).Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
            Assert.Contains(group.KindText, texts);
            Assert.Contains("2", texts);
            Assert.Single(Inside<IconControl>(row), i => i.IsVisible);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task AGroupShowsItsPhotosAsTilesWithTheKeeperAndTheMarksItsViewModelSets()
    {
        var (window, vm) = await OpenAnalysed();
        var group = VisualGroup(vm);
        Named<ListBox>(window, "GroupList").SelectedItem = group;
        await Until(() => group.Members.All(m => m.Thumbnail is not null));

        var tiles = Items(Named<ItemsControl>(window, "TileBoard")).Cast<Border>().ToList();
        Assert.Equal(group.Members.Count, tiles.Count);
        Assert.Equal(group.Members.Select(m => m.IsKeeper), tiles.Select(t => t.Classes.Contains("tileKeeper")));
        Assert.All(tiles, t => Assert.NotNull(Inside<Image>(t).Single().Source));
        var other = group.Members.Single(m => !m.IsKeeper);
        Assert.True(Inside<CheckBox>(tiles[1]).Single().IsChecked);
        // The default marks are counted from the start.
        Assert.Equal((1, "1 of 2 marked"), (group.SelectedCount, group.SelectionText));
        Assert.Equal(other.File.SizeBytes, group.SelectedBytes);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InspectingAPhotoShowsItsDetailRowsBetterOrWorseThanTheKeeper()
    {
        var (window, vm) = await OpenAnalysed();
        var group = vm.SelectedGroup = VisualGroup(vm);
        Dispatcher.UIThread.RunJobs();
        var tile = Items(Named<ItemsControl>(window, "TileBoard"))[1];
        var at = tile.TranslatePoint(new Point(40, 40), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        await Until(() => group.SelectedMember == group.Members[1]);
        Assert.True(group.Members[1].IsInspected && !group.Members[0].IsInspected);

        var rows = Items(Named<ItemsControl>(window, "DetailList"));
        Assert.Equal(group.Members[1].DetailRows.Count, rows.Count);
        var compared = group.Members[1].DetailRows.Where(r => r.IsBetter || r.IsWorse).ToList();
        Assert.NotEmpty(compared);
        Assert.Equal(compared.Count, rows.Sum(r => Inside<IconControl>(r).Count(i => i.IsVisible)));

        // The second press of a double-click opens the photo in one viewer (raised here, as a real one
        // would come too late on a busy machine).
        var launched = new List<string>();
        window.Launch = target => { launched.Add(target.FullName); return Task.CompletedTask; };
        var hit = (Interactive)window.InputHitTest(at)!;
        hit.RaiseEvent(new PointerPressedEventArgs(hit, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), window, at, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 2));
        Assert.Equal(new[] { group.Members[1].FullPath }, launched);
        window.Close();
    }

    [AvaloniaFact]
    public async Task APhotoIsMarkedAndUnmarkedAndTheGroupMarkedAllButBestAndLeftAlone()
    {
        var (window, vm) = await OpenAnalysed();
        var group = vm.SelectedGroup = VisualGroup(vm);
        Dispatcher.UIThread.RunJobs();
        var member = group.Members[1];
        var tile = Items(Named<ItemsControl>(window, "TileBoard"))[1];

        Click(Menu(tile).First(i => (string?)i.Header == "Unmark"));
        Assert.Equal((false, "Nothing marked"), (member.IsSelected, group.SelectionText));
        Click(Menu(tile).First(i => (string?)i.Header == "Mark for removal"));
        Assert.True(member.IsSelected);

        var row = Items(Named<ListBox>(window, "GroupList"))[vm.Groups.IndexOf(group)];
        Click(Menu(Inside<Border>(row).First(b => b.Classes.Contains("groupRow")))[5]);
        Assert.Equal(0, group.SelectedCount);
        Click(Menu(Inside<Border>(row).First(b => b.Classes.Contains("groupRow")))[4]);
        Assert.Equal(group.Members.Select(m => !m.IsKeeper), group.Members.Select(m => m.IsSelected));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnotherKeeperAndAFavouriteAreWrittenToTheLibraryAndLoadAgain()
    {
        var (window, vm) = await OpenAnalysed();
        var group = vm.SelectedGroup = VisualGroup(vm);
        Dispatcher.UIThread.RunJobs();
        var other = group.Members.Single(m => !m.IsKeeper);
        var tile = Items(Named<ItemsControl>(window, "TileBoard"))[group.Members.IndexOf(other)];
        var buttons = Inside<Button>(tile).Where(b => b.Classes.Contains("iconOnly")).ToList();
        buttons[1].Command!.Execute(buttons[1].CommandParameter);   // keep this one instead
        buttons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent, buttons[0]));   // the star
        Assert.True(other.IsKeeper && other.IsFavorite);
        Assert.Equal(0, group.SelectedCount);
        await Task.Delay(300);
        window.Close();

        var (again, reopened) = await Open();
        await Until(() => reopened.Groups.Count == 3);
        var loaded = VisualGroup(reopened).Members.Single(m => m.File.Id == other.File.Id);
        Assert.True(loaded.IsKeeper && loaded.IsFavorite);
        again.Close();
    }

    [AvaloniaFact]
    public async Task TheGroupMenuOpensItsWindowsAndWritesTheReportAndTheTileRevealsAndCopiesItsPath()
    {
        var (window, vm) = await OpenAnalysed();
        var group = vm.SelectedGroup = VisualGroup(vm);
        Dispatcher.UIThread.RunJobs();
        var row = Inside<Border>(Items(Named<ListBox>(window, "GroupList"))[vm.Groups.IndexOf(group)]).First(b => b.Classes.Contains("groupRow"));

        string csv = Path.Combine(_dir, "report.csv");
        window.PickReportPath = _ => Task.FromResult<string?>(csv);
        foreach (var i in new[] { 0, 1, 2, 3 }) Click(Menu(row)[i]);
        Dispatcher.UIThread.RunJobs();
        var owned = window.OwnedWindows;
        Assert.IsType<TriageWindow>(owned[0]);
        Assert.Equal(new[] { true, false }, owned.Skip(1).Select(w => ((CompareViewModel)w.DataContext!).IsDuel));
        var lines = File.ReadAllLines(csv);
        Assert.Equal(1 + group.MemberCount, lines.Length);
        Assert.Contains(lines, l => l.Contains(group.Members[1].FullPath) && l.Contains(";remove;"));
        foreach (var w in owned.ToList()) w.Close();

        var launched = new List<string>();
        window.Launch = target => { launched.Add(target.FullName); return Task.CompletedTask; };
        var tile = Items(Named<ItemsControl>(window, "TileBoard"))[1];
        var menu = Menu(tile);
        Click(menu.First(i => (string?)i.Header == "Show in file manager"));
        Click(menu.First(i => (string?)i.Header == "Copy path"));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { Path.GetDirectoryName(group.Members[1].FullPath) }, launched);
        Assert.Equal(group.Members[1].FullPath, await window.Clipboard!.GetTextAsync());
        window.Close();
    }

    [Fact]
    public void MarkingAllButTheBestLeavesTheBestShotsOwnRawAndJpegPairAlone()
    {
        MediaFile File(long id, string name, double quality) => new() { Id = id, Path = "/p/" + name, QualityScore = quality };
        var group = new CandidateGroup
        {
            Kind = GroupKind.Burst,
            Members = [File(1, "a.jpg", 0.9), File(2, "a.cr2", 0.8), File(3, "b.jpg", 0.5)],
            KeeperId = 1,
            Sidecars = new Dictionary<long, long> { [1] = 2, [2] = 1 },
        };
        var model = new GroupViewModel(group, new ThumbnailService());
        model.SelectNoneCommand.Execute(null);
        model.SelectAllButKeeperCommand.Execute(null);
        Assert.Equal(new long[] { 3 }, model.SelectedIds);
        Assert.Equal(1, model.SelectedCount);
    }
}
