using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Tordavan.App.Services;
using Tordavan.App.ViewModels;
using Tordavan.App.Views;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Settings;
using Tordavan.Core.Storage;
using Xunit;
using static Tordavan.Tests.MainWindowTests;

namespace Tordavan.Tests;

/// <summary>The main window's clean-up as the program joins it: removal with its preview, restore and undo, the
/// quarantine purge, the favourites page and the folder report.</summary>
[Collection(HomeEnvironment.Name)]
public sealed class MainWindowActionsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tordavan-actionsui-").FullName;
    private readonly string? _db = Environment.GetEnvironmentVariable("TORDAVAN_DB");
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly Language _language = AppLanguage.Current;

    public MainWindowActionsTests()
    {
        Environment.SetEnvironmentVariable("TORDAVAN_DB", Path.Combine(_dir, "library.db"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_dir, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        // The quarantine's default folder is under the pictures folder, which must exist to be found.
        Directory.CreateDirectory(Path.Combine(_dir, "home", "Pictures"));
        AppLanguage.Current = Language.English;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TORDAVAN_DB", _db);
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        AppLanguage.Current = _language;
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private string Photos => Path.Combine(_dir, "photos");

    private static string Trashed(string name) => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Trash", "files", name);

    private static QuarantineStore Quarantine => new(new AppSettings().QuarantineRoot);

    /// <summary>The made photos, a picture of its own as PNG and a text file, analysed.</summary>
    private async Task<(MainWindow Window, MainWindowViewModel Model)> Analysed(params string[] moreRoots)
    {
        MakePhotos(Photos);
        using (var single = new SKBitmap(400, 300))
        using (var canvas = new SKCanvas(single))
        {
            canvas.Clear(SKColors.Yellow);
            using var paint = new SKPaint { Color = SKColors.Purple };
            for (int i = 0; i < 8; i++) canvas.DrawRect(i * 50, (i % 3) * 90, 25, 120, paint);
            File.WriteAllBytes(Path.Combine(Photos, "single.png"), single.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        File.WriteAllText(Path.Combine(Photos, "notes.txt"), "not a photo");
        var (window, vm) = await Open();
        foreach (var root in moreRoots.Prepend(Photos)) await vm.AddFolderCommand.ExecuteAsync(root);
        await vm.AnalyzeCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    private static void Press(Window window, string name)
    {
        var button = Named<Button>(window, name);
        Assert.True(button.IsEffectivelyVisible && button.IsEffectivelyEnabled, name);
        button.Command!.Execute(button.CommandParameter);
    }

    private static string[] Texts(Control control) =>
        [.. control.GetSelfAndVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "")];

    private static GroupViewModel Group(MainWindowViewModel vm, GroupKind kind) => vm.Groups.Single(g => g.Kind == kind);

    private static GroupMemberViewModel Other(MainWindowViewModel vm, GroupKind kind) => Group(vm, kind).Members.Single(m => !m.IsKeeper);

    /// <summary>Marks just these photos, opens the preview for the destination and confirms it.</summary>
    private static async Task Remove(Window window, MainWindowViewModel vm, ActionKind kind, params GroupMemberViewModel[] members)
    {
        foreach (var group in vm.Groups) group.SelectNoneCommand.Execute(null);
        foreach (var member in members) member.IsSelected = true;
        vm.SelectedActionChoice = vm.ActionChoices.Single(c => c.Kind == kind);
        Press(window, "RemoveMarkedButton");
        await Until(() => vm.IsPreviewVisible && vm.Preview?.Kind == kind);
        Press(window, "ConfirmActionButton");
        await Until(() => !vm.IsPreviewVisible && members.All(m => m.IsRemoved) && vm.ActionReport.Count > 0);
    }

    [AvaloniaFact]
    public async Task TheChosenDestinationIsPreviewedWithItsFiguresAndWarningsThenTheFilesMoveThereAndShowAsRemoved()
    {
        var (window, vm) = await Analysed();
        var visual = Other(vm, GroupKind.VisualDuplicate);
        foreach (var group in vm.Groups) group.SelectNoneCommand.Execute(null);
        visual.IsSelected = true;
        // Both shots of the burst: the guard keeps one and says so.
        foreach (var member in Group(vm, GroupKind.Burst).Members) member.IsSelected = true;

        Press(window, "RemoveMarkedButton");
        await Until(() => vm.IsPreviewVisible);
        var choices = Named<ListBox>(window, "ActionChoiceList");
        Assert.Equal(new[] { "The system trash", "The quarantine folder" }, Items(choices).Select(c => Texts(c)[0]));
        choices.SelectedIndex = 0;
        await Until(() => vm.Preview?.Kind == ActionKind.Trash);
        Assert.Equal("Move 1 photo to the trash?", Named<TextBlock>(window, "PreviewHeadlineText").Text);
        Assert.Equal(new[] { "The system trash", "1", ByteFormat.Humanize(visual.File.SizeBytes) },
            Texts(Items(Named<ItemsControl>(window, "PreviewRowList")).Single()));
        var warnings = Items(Named<ItemsControl>(window, "PreviewWarningList")).SelectMany(Texts).ToList();
        Assert.Contains("2 files are left out.", warnings);
        Assert.Contains(warnings, w => w.Contains("skipped"));

        Press(window, "ConfirmActionButton");
        await Until(() => visual.IsRemoved);
        Assert.False(File.Exists(visual.FullPath));
        Assert.True(File.Exists(Trashed(visual.FileName)));
        Assert.True(File.Exists(Path.Combine(_dir, "data", "Trash", "info", visual.FileName + ".trashinfo")));
        Assert.All(Group(vm, GroupKind.Burst).Members, m => Assert.True(File.Exists(m.FullPath)));
        Assert.StartsWith("Moved away: 1", vm.ActionReport[0]);
        vm.SelectedGroup = Group(vm, GroupKind.VisualDuplicate);
        Dispatcher.UIThread.RunJobs();
        var tile = Items(Named<ItemsControl>(window, "TileBoard"))[Group(vm, GroupKind.VisualDuplicate).Members.IndexOf(visual)];
        Assert.Contains("tileRemoved", tile.Classes);
        Assert.Contains("In the trash", Texts(tile));

        var burst = Other(vm, GroupKind.Burst);
        await Remove(window, vm, ActionKind.Quarantine, burst);
        Assert.Equal("In quarantine", burst.RemovedText);
        var entry = Quarantine.Load().Entries.Single();
        Assert.Equal((burst.FullPath, true, false), (entry.OriginalPath, File.Exists(entry.QuarantinePath), File.Exists(burst.FullPath)));
        window.Close();

        // The next start reads from the action log what was moved away.
        var (again, reopened) = await Open();
        Assert.Equal(new ActionKind?[] { ActionKind.Trash, ActionKind.Quarantine },
            new[] { visual, burst }.Select(m => reopened.Groups.SelectMany(g => g.Members).Single(r => r.File.Id == m.File.Id).RemovedAs));
        again.Close();
    }

    [AvaloniaFact]
    public async Task APhotoIsRestoredFromItsTileAndTheLastSessionAndThenEverythingIsUndone()
    {
        var (window, vm) = await Analysed();
        GroupMemberViewModel visual = Other(vm, GroupKind.VisualDuplicate), burst = Other(vm, GroupKind.Burst),
            exact = Other(vm, GroupKind.ExactDuplicate);
        await Remove(window, vm, ActionKind.Trash, visual);
        await Remove(window, vm, ActionKind.Quarantine, burst);
        await Remove(window, vm, ActionKind.Trash, exact);

        vm.SelectedGroup = Group(vm, GroupKind.Burst);
        Dispatcher.UIThread.RunJobs();
        var tile = Items(Named<ItemsControl>(window, "TileBoard"))[Group(vm, GroupKind.Burst).Members.IndexOf(burst)];
        Click(Menu(tile).Single(i => (string?)i.Header == "Restore"));
        await Until(() => !burst.IsRemoved);
        Assert.True(File.Exists(burst.FullPath));
        Assert.Empty(Quarantine.Load().Entries);

        Press(window, "UndoLastButton");
        await Until(() => !exact.IsRemoved);
        Assert.True(File.Exists(exact.FullPath));
        Assert.True(visual.IsRemoved);
        Assert.Equal("Put back: 1", vm.ActionReport[0]);

        Press(window, "UndoAllButton");
        await Until(() => !visual.IsRemoved);
        Assert.True(File.Exists(visual.FullPath));
        Assert.False(File.Exists(Trashed(visual.FileName)));

        // Every undo reaches the statistics' copy of the log, undo-all included.
        using var store = GlobalStore.Open();
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM cleanup_event WHERE status = $undone;";
        cmd.Parameters.AddWithValue("$undone", (int)ActionStatus.Undone);
        Assert.Equal(3L, (long)cmd.ExecuteScalar()!);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ThePurgeShowsWhatItDeletesAndWhatItLeavesAloneAndDeletesOnlyAfterConfirming()
    {
        var (window, vm) = await Analysed();
        GroupMemberViewModel visual = Other(vm, GroupKind.VisualDuplicate), burst = Other(vm, GroupKind.Burst);
        await Remove(window, vm, ActionKind.Quarantine, visual, burst);
        var entries = Quarantine.Load().Entries;
        var kept = entries.Single(e => e.OriginalPath == visual.FullPath);
        var changed = entries.Single(e => e.OriginalPath == burst.FullPath);
        File.AppendAllText(changed.QuarantinePath, "changed");

        Press(window, "PurgeButton");
        await Until(() => vm.IsPurgeConfirmVisible);
        Assert.Equal($"To be deleted for good: 1 ({ByteFormat.Humanize(kept.SizeBytes)})", Named<TextBlock>(window, "PurgeBodyText").Text);
        var skipped = Named<TextBlock>(window, "PurgeSkippedText");
        Assert.True(skipped.IsVisible);
        Assert.EndsWith(": 1", skipped.Text);
        Assert.True(File.Exists(kept.QuarantinePath));

        Press(window, "PurgeConfirmButton");
        await Until(() => vm.ActionReport.Count > 0 && vm.ActionReport[0].StartsWith("Deleted for good"));
        Assert.False(File.Exists(kept.QuarantinePath));
        Assert.True(File.Exists(changed.QuarantinePath));
        Assert.False(vm.IsPurgeConfirmVisible);
        Assert.StartsWith("Deleted for good: 1", vm.ActionReport[0]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheFavouritesPageListsTheFavouritePhotosAndWhichAreTheOnlyCopy()
    {
        var (window, vm) = await Analysed();
        var visual = Other(vm, GroupKind.VisualDuplicate);
        await vm.ToggleFavoriteCommand.ExecuteAsync(visual);
        using (var library = new LibraryService())
        {
            await library.OpenAsync();
            var single = (await library.LoadAsync()).Files.Single(f => f.FileName == "single.png");
            await library.SetFavoriteAsync(single.Id, true);
        }

        Press(window, "FavoritesButton");
        await Until(() => vm.IsFavoritesVisible);
        var tiles = Items(Named<ItemsControl>(window, "FavoritesBoard"));
        Assert.Equal(new[] { visual.FileName, "single.png" }.Order(), vm.Favorites.Members.Select(m => m.FileName));
        Assert.Equal(2, tiles.Count);
        Assert.Equal(vm.Favorites.Members.Select(m => m.FileName == "single.png"), vm.Favorites.Members.Select(m => m.IsSingleCopy));
        Assert.All(tiles.Zip(vm.Favorites.Members), t => Assert.Contains(t.Second.FileName, Texts(t.First)));
        Assert.All(tiles.Zip(vm.Favorites.Members), t => Assert.Contains(t.Second.IsSingleCopy ? Strings.OnlyOnceLong : Strings.HasSecondCopy, Texts(t.First)));
        Assert.StartsWith("Favorites: 2", vm.Favorites.CountText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheFolderReportShowsTheLastScanPerFormatWhatWasLeftOutAndTheFoldersThatCouldNotBeRead()
    {
        string unplugged = Path.Combine(_dir, "unplugged");
        var (window, vm) = await Analysed(unplugged);

        Press(window, "FolderReportButton");
        await Until(() => vm.IsFolderReportVisible);
        var report = Named<ContentControl>(window, "FolderReportHost");
        var texts = Texts(report);
        Assert.Contains($"Last scan: {NumberFormat.Date(DateTime.Now)}", texts);
        Assert.Contains(texts, t => t.StartsWith("6 photos · "));
        Assert.Contains($"Could not be read: {unplugged}", texts);
        var rows = Inside<ItemsControl>(report).Single().GetRealizedContainers().Select(Texts).ToList();
        Assert.Contains(rows, r => r[0] == "JPEG" && r[1] == "5");
        Assert.Contains(rows, r => r[0] == "PNG" && r[1] == "1");
        Assert.Contains(rows, r => r[0] == "Other file types" && r[1] == "1" && r[2].EndsWith("notes.txt"));
        window.Close();
    }
}
