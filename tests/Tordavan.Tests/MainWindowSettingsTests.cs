using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Tordavan.App.ViewModels;
using Tordavan.App.Views;
using Tordavan.Core.Grouping;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Settings;
using Tordavan.Core.Sorting;
using Tordavan.Core.Storage;
using Xunit;

namespace Tordavan.Tests;

/// <summary>The main window's libraries, settings, tour, about and statistics, and its browser, as App opens it.</summary>
[Collection(HomeEnvironment.Name)]
public sealed class MainWindowSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tordavan-settings-").FullName;
    private readonly string? _db = Environment.GetEnvironmentVariable("TORDAVAN_DB");
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly Language _language = AppLanguage.Current;

    public MainWindowSettingsTests()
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
        QualityWords.Style = MetricStyle.Words;
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private string Photos => Path.Combine(_dir, "photos");

    /// <summary>a.jpg and its copy (one group), b.jpg and trip/c.jpg alone; each on a day of its own.</summary>
    private void MakePhotos()
    {
        void Write(string name, int seed, DateTime day)
        {
            var path = Path.Combine(Photos, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var bitmap = new SKBitmap(320, 240);
            var random = new Random(seed);
            for (int y = 0; y < 240; y += 8)
                for (int x = 0; x < 320; x += 8)
                    bitmap.Erase(new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)), new SKRectI(x, y, x + 8, y + 8));
            File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            File.SetLastWriteTimeUtc(path, day);
        }
        Write("a.jpg", 1, new DateTime(2023, 3, 1, 12, 0, 0, DateTimeKind.Utc));
        Write(Path.Combine("copy", "a.jpg"), 1, new DateTime(2023, 3, 1, 12, 0, 0, DateTimeKind.Utc));
        Write("b.jpg", 2, new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc));
        Write(Path.Combine("trip", "c.jpg"), 3, new DateTime(2024, 6, 2, 12, 0, 0, DateTimeKind.Utc));
    }

    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition());
    }

    private static async Task<(MainWindow Window, MainWindowViewModel Model)> Open()
    {
        var window = await Tordavan.App.App.ShowMainWindowAsync(null);
        Dispatcher.UIThread.RunJobs();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    private async Task<(MainWindow Window, MainWindowViewModel Model)> OpenAnalysed()
    {
        MakePhotos();
        var (window, vm) = await Open();
        await vm.AddFolderCommand.ExecuteAsync(Photos);
        await vm.AnalyzeCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    private static IEnumerable<T> Inside<T>(Visual visual) => visual.GetVisualDescendants().OfType<T>();

    private static List<Control> Items(ItemsControl list) =>
        [.. list.GetRealizedContainers().Select(c => c is ContentPresenter p ? p.Child! : c)];

    private static void Click(Button button)
    {
        if (button.Command is { } command) command.Execute(button.CommandParameter);
        else button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
        Dispatcher.UIThread.RunJobs();
    }

    private static void Section(Window window, MainWindowViewModel vm, string key)
    {
        vm.IsSettingsVisible = true;
        Named<ListBox>(window, "SettingsSectionList").SelectedItem = vm.SettingsSections.Single(s => s.Key == key);
        Dispatcher.UIThread.RunJobs();
    }

    private static TextBlock Explanation(MainWindow window, GroupMemberViewModel member) =>
        Inside<TextBlock>(Items(Named<ItemsControl>(window, "TileBoard"))[0]).Single(t => t.Text == member.Explanation);

    [AvaloniaFact]
    public async Task TheLibraryIsBackedUpAndAnotherStartedAfterConfirmingSwitchedBackToAndReset()
    {
        var (window, vm) = await OpenAnalysed();
        Assert.Equal("library", vm.CurrentLibraryLabel);
        Section(window, vm, "Library");

        var backup = Path.Combine(_dir, "backup.db");
        var other = Path.Combine(_dir, "other.db");
        window.PickFile = name => Task.FromResult<string?>(name.EndsWith("-backup.db") ? backup : other);
        Click(Named<Button>(window, "BackupLibraryButton"));
        await Until(() => vm.LibraryMessage.Contains(backup));
        using (var copy = TordavanDatabase.Open(backup))
            Assert.Equal(new[] { Photos }, AppSettings.Load(copy, null).Roots);

        Click(Named<Button>(window, "NewLibraryButton"));
        await Until(() => vm.IsNewLibraryConfirmVisible);
        Assert.Contains(other, vm.NewLibraryConfirmText);
        Assert.Equal("library", vm.CurrentLibraryLabel);   // nothing changes before the confirmation
        Click(Named<Button>(window, "ConfirmNewLibraryButton"));
        await Until(() => vm.CurrentLibraryLabel == "other");
        Assert.Contains(Inside<TextBlock>(window), t => t.Text == other);
        Assert.True(File.Exists(other));
        Assert.Empty(vm.Roots);
        Assert.Empty(vm.Groups);

        var known = Items(Named<ItemsControl>(window, "LibraryList"));
        Assert.Equal(new[] { "library" }, vm.KnownLibraries.Select(l => l.Label));
        Click(Inside<Button>(known.Single()).Single());
        await Until(() => vm.CurrentLibraryLabel == "library" && vm.Groups.Count == 1);
        Assert.Equal(new[] { Photos }, vm.Roots.Select(r => r.Path));

        Click(Named<Button>(window, "ResetLibraryButton"));
        await Until(() => vm.Roots.Count == 0 && vm.Groups.Count == 0);
        window.Close();

        var (again, reopened) = await Open();
        Assert.Equal(("library", 0, 0), (reopened.CurrentLibraryLabel, reopened.Roots.Count, reopened.Groups.Count));
        again.Close();
    }

    [AvaloniaFact]
    public async Task EverySettingIsSavedAndReadBackAndTheMetricStyleChangesHowTheTilesMeasuresRead()
    {
        var (window, vm) = await OpenAnalysed();
        var group = vm.SelectedGroup!;
        Dispatcher.UIThread.RunJobs();
        var member = group.Members[0];
        var words = member.Explanation!;
        var text = Explanation(window, member);

        Section(window, vm, "Display");
        var styles = Items(Named<ItemsControl>(window, "MetricStyleList")).Cast<RadioButton>().ToList();
        Assert.Equal(new[] { true, false, false }, styles.Select(r => r.IsChecked == true));
        styles[1].Command!.Execute(styles[1].CommandParameter);   // numbers
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { false, true, false }, styles.Select(r => r.IsChecked == true));
        Assert.NotEqual(words, text.Text);
        Assert.Equal(QualityWords.Describe(member.File, MetricStyle.Numbers), text.Text);
        Assert.StartsWith(QualityWords.SharpnessLabel(member.File.BlurScore, MetricStyle.Numbers) + ",", text.Text);

        vm.ReducedMotion = true;
        vm.ShowFaceOverlay = true;
        Section(window, vm, "Analysis");
        vm.MaxWorkers = 1;
        vm.EyeThreshold = 0.65;
        vm.IgnoreCoveredEyes = true;
        Section(window, vm, "System");
        var quarantine = Path.Combine(_dir, "aside");
        window.PickFolder = () => Task.FromResult<string?>(quarantine);
        Click(Named<Button>(window, "ChooseQuarantineButton"));
        await Until(() => vm.QuarantineRoot == quarantine);
        await vm.SettingsSaved;
        window.Close();

        var (again, read) = await Open();
        Assert.Equal((MetricStyle.Numbers, true, true, 1, 0.65f, true, quarantine),
            (read.SelectedMetricStyle.Style, read.ReducedMotion, read.ShowFaceOverlay, read.MaxWorkers, (float)read.EyeThreshold,
             read.IgnoreCoveredEyes, read.QuarantineRoot));
        Assert.Equal(text.Text, Explanation(again, read.SelectedGroup!.Members[0]).Text);
        again.Close();
    }

    [AvaloniaFact]
    public async Task ChoosingAnotherLanguageChangesTheWindowsTextsAtOnceAndIsKept()
    {
        var (window, vm) = await OpenAnalysed();
        var analyze = Named<Button>(window, "AnalyzeButton");
        Assert.Equal("Analyze", analyze.Content);
        Section(window, vm, "System");
        var german = Items(Named<ItemsControl>(window, "LanguageList")).Cast<RadioButton>()
            .Single(r => ((LanguageChoice)r.DataContext!).Language == Language.German);
        german.Command!.Execute(german.CommandParameter);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(Language.German, AppLanguage.Current);
        Assert.Equal("Analysieren", analyze.Content);
        Assert.Equal("Einstellungen", Named<ToggleButton>(window, "SettingsButton").Content);
        var sections = Items(Named<ListBox>(window, "SettingsSectionList"));
        Assert.Contains(Inside<TextBlock>(sections[0]), t => t.Text == "Bibliothek");
        Assert.Contains(Inside<TextBlock>(Named<Border>(window, "TourCard")), t => t.Text == "Ihre Fotoordner");
        Assert.Equal("Klicken, um die Details anzuzeigen", ToolTip.GetTip(Items(Named<ItemsControl>(window, "TileBoard"))[0]));
        Assert.StartsWith("Abgeschlossen: ", vm.ProgressText);
        Assert.Equal(Language.German, AppSettings.StoredLanguage());

        // In French the top bar's analysis part ends left of the library's name, or wraps to a line of its own.
        vm.SelectedLanguage = vm.Languages.Single(l => l.Language == Language.French);
        Dispatcher.UIThread.RunJobs();
        Rect Place(Control control) => new Rect(control.Bounds.Size).TransformToAABB(control.TransformToVisual(window)!.Value);
        var library = Place(Inside<TextBlock>(window).First(t => t.Text == vm.CurrentLibraryLabel));
        Assert.All<Control>([analyze, Inside<TextBlock>(window).First(t => t.Text == vm.ProgressText)], control =>
        {
            var place = Place(control);
            Assert.True(place.Right <= library.Left || place.Top >= library.Bottom, $"{place} meets {library}");
        });
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheTourStepsForwardAndBackAndIsNotShownAgainOnceSeen()
    {
        var (window, vm) = await Open();
        var card = Named<Border>(window, "TourCard");
        Assert.True(card.IsVisible);
        string Title() => Inside<TextBlock>(card).First(t => t.FontWeight == Avalonia.Media.FontWeight.SemiBold).Text!;
        var buttons = Inside<Button>(card).ToList();   // skip, back, next
        Assert.Equal("Your photo folders", Title());
        Assert.False(buttons[1].IsVisible);

        Click(buttons[2]);
        Assert.Equal((1, "Analyze", true), (vm.TourIndex, Title(), buttons[1].IsVisible));
        Click(buttons[1]);
        Assert.Equal((0, "Your photo folders"), (vm.TourIndex, Title()));
        for (int i = 0; i < 4; i++) Click(buttons[2]);
        Assert.Equal(("Settings", "Done"), (Title(), buttons[2].Content));
        Click(buttons[2]);
        Assert.False(card.IsVisible);
        window.Close();

        var (again, _) = await Open();
        Assert.False(Named<Border>(again, "TourCard").IsVisible);
        again.Close();
    }

    [AvaloniaFact]
    public async Task TheAboutAndStatisticsWindowsOpenFromTheMainWindow()
    {
        var (window, vm) = await OpenAnalysed();
        Click(Named<Button>(window, "AboutButton"));
        var about = Assert.IsType<AboutWindow>(Assert.Single(window.OwnedWindows));
        Assert.Equal(vm.LibraryPath, ((AboutViewModel)about.DataContext!).LibraryPath);
        about.Close();

        Click(Named<Button>(window, "StatisticsButton"));
        await Until(() => window.OwnedWindows.Count == 1);
        var statistics = Assert.IsType<StatisticsWindow>(window.OwnedWindows[0]);
        Assert.True(((StatisticsViewModel)statistics.DataContext!).HasFormats);   // the open library's photos
        statistics.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheSingleCopiesAndFoldersAreBrowsedSortedAndReorganisedByCopyAndByMoveWithUndo()
    {
        var (window, vm) = await OpenAnalysed();
        Click(Named<Button>(window, "BrowseButton"));
        await Until(() => vm.IsBrowsing);
        string[] Nodes() => [.. vm.SortNodes.Select(n => n.Label)];
        string Day(int y, int m, int d) => Path.Combine($"{y}", $"{y}-{m:00}-{d:00}");

        // The single copies, by date, newest first; the first day's photo is shown as a tile.
        Assert.Same(vm.SinglesView, vm.SelectedFolder);
        Assert.Equal(new[] { Day(2024, 6, 2), Day(2024, 5, 1) }, Nodes());
        Assert.Equal("c.jpg", Items(Named<ItemsControl>(window, "BrowseBoard")).Cast<Border>()
            .Select(t => Inside<TextBlock>(t).First(b => b.Text?.EndsWith(".jpg") == true).Text).Single());
        vm.SelectedSortOrder = vm.SortOrders.Single(o => o.Order == SortOrder.Oldest);
        Assert.Equal(new[] { Day(2024, 5, 1), Day(2024, 6, 2) }, Nodes());
        vm.SelectedSortAxis = vm.SortAxes.Single(a => a.Axis == SortAxis.Format);
        Assert.Equal(new[] { "Jpeg" }, Nodes());
        Assert.Equal(2, vm.SortNodes[0].Members.Count);

        // A folder, alone or with its subfolders.
        Named<ListBox>(window, "FolderList").SelectedItem = vm.Folders.Single(f => f.Path == Photos);
        Assert.Equal(new[] { "a.jpg", "b.jpg" }, vm.SortNodes[0].Node.Files.Select(f => f.FileName).Order());
        vm.IncludeSubfolders = true;
        Assert.Equal(4, vm.SortNodes[0].Node.Files.Count);

        // The single copies filed by date: copied, then moved and the move undone.
        vm.SelectedFolder = vm.SinglesView;
        vm.SelectedSortAxis = vm.SortAxes.Single(a => a.Axis == SortAxis.Time);
        var copied = Path.Combine(_dir, "copied");
        window.PickFolder = () => Task.FromResult<string?>(copied);
        Click(Named<Button>(window, "CopyIntoFoldersButton"));
        await Until(() => vm.ReorganizePlan is not null);
        Assert.StartsWith("Export 2 photos?", vm.ReorganizeText);
        Click(Named<Button>(window, "ReorganizeButton"));
        await Until(() => vm.ReorganizeText.StartsWith("2 done"));
        Assert.True(File.Exists(Path.Combine(copied, Day(2024, 5, 1), "b.jpg")) && File.Exists(Path.Combine(Photos, "b.jpg")));
        Assert.False(Named<Button>(window, "UndoReorganizeButton").IsVisible);   // a copy takes nothing away

        var moved = Path.Combine(_dir, "moved");
        window.PickFolder = () => Task.FromResult<string?>(moved);
        Click(Named<Button>(window, "MoveIntoFoldersButton"));
        await Until(() => vm.ReorganizePlan is not null);
        Click(Named<Button>(window, "ReorganizeButton"));
        await Until(() => vm.ReorganizeText.StartsWith("2 done"));
        var target = Path.Combine(moved, Day(2024, 6, 2), "c.jpg");
        Assert.True(File.Exists(target) && !File.Exists(Path.Combine(Photos, "trip", "c.jpg")));
        Assert.Contains(vm.Folders, f => f.Path == Path.GetDirectoryName(target));

        Click(Named<Button>(window, "UndoReorganizeButton"));
        await Until(() => vm.ReorganizeText.StartsWith("2 put back"));
        Assert.True(File.Exists(Path.Combine(Photos, "trip", "c.jpg")) && !File.Exists(target));
        Assert.Contains(vm.SortNodes.SelectMany(n => n.Node.Files), f => f.Path == Path.Combine(Photos, "trip", "c.jpg"));
        window.Close();
    }
}
