/*
 * Headless UI tests for the compare window, its duel mode and the triage window, each run over a
 * small group of JPEGs the test draws itself. Group writes the images into a temp folder per test
 * instance and builds a GroupViewModel through SelectionPolicy, so the keeper and the first
 * selection come from the program's own rules; Dispose deletes the folder. Tests act either
 * through a button's command (Press) or its routed click (Click), then wait with Until, which
 * keeps running dispatcher jobs while images load asynchronously. Assertions check both view-model
 * state and what the visual tree shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Tordavan.App.Controls;
using Tordavan.App.Services;
using Tordavan.App.ViewModels;
using Tordavan.App.Views;
using Tordavan.Core.Grouping;
using Tordavan.Core.Model;
using Xunit;

namespace Tordavan.Tests;

/// <summary>The compare, duel and triage windows over a group of photos the test writes.</summary>
public sealed class CompareTriageTests : IDisposable
{
    /// <summary>
    /// A Guid in the folder name keeps test instances apart; the folder itself is created in Group.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tordavan-compare-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Writes <paramref name="count"/> JPEGs of one scene and groups them as the program does.</summary>
    private GroupViewModel Group(int count)
    {
        Directory.CreateDirectory(_dir);
        var files = Enumerable.Range(1, count).Select(i =>
        {
            var path = Path.Combine(_dir, $"shot{i}.jpg");
            using (var bitmap = new SKBitmap(160, 120))
            {
                using (var canvas = new SKCanvas(bitmap))
                {
                    // Shot i gets red 40·i and a white circle of radius 20+i, so shot1 has red 40
                    // and radius 21, and shot4 has red 160 and radius 24: small differences within
                    // one scene.
                    canvas.Clear(new SKColor((byte)(40 * i), 120, 200));
                    canvas.DrawCircle(80, 60, 20 + i, new SKPaint { Color = SKColors.White });
                }
                using var stream = File.Create(path);
                // Each bitmap is encoded as JPEG at quality 90 straight into the file stream.
                bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).SaveTo(stream);
            }
            // Ids run from 1 to count, matching the shot number.
            return new MediaFile
            {
                Id = i,
                Path = path,
                SizeBytes = new FileInfo(path).Length,
                Format = MediaFormat.Jpeg,
                Stage = AnalysisStage.Signature,
                Width = 160,
                Height = 120,
                QualityScore = 1.0 - i / 10.0,
            };
        }).ToList();
        // SelectionPolicy.Create forms a visual-duplicate group from the files, which the view
        // model wraps with a thumbnail service.
        return new GroupViewModel(SelectionPolicy.Create(GroupKind.VisualDuplicate, files), new ThumbnailService());
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks up to 3000 times with 10 ms pauses, about 30 seconds in all, then asserts, so a
        // condition that never holds fails the test.
        for (var i = 0; i < 3000 && !condition(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(condition());
    }

    private static List<T> Find<T>(Visual root) => root.GetVisualDescendants().OfType<T>().ToList();

    /// <summary>
    /// Press runs the bound command with its parameter directly, while Click raises the routed
    /// click event instead.
    /// </summary>
    private static void Press(Button button) => button.Command!.Execute(button.CommandParameter);

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task CompareShowsPanesSideBySideZoomsThemTogetherAndDecidesForTheGroup()
    {
        var group = Group(4);
        var keeper = group.Members.Single(m => m.IsKeeper);
        // Members[2] is the photo asked for; the first pane holds the keeper, as the assertion
        // below checks.
        var vm = new CompareViewModel(group, group.Members[2], new InspectionImageService());
        var window = new CompareWindow { DataContext = vm };
        window.Show();
        await Until(() => vm.Panes.All(p => p.Detail is not null));

        var views = Find<SyncImageView>(window);
        Assert.Equal(2, views.Count);
        Assert.Equal([keeper, group.Members[2]], vm.Panes.Select(p => p.Member));
        Assert.All(views, v => Assert.NotNull(v.Source));

        // The header's zoom buttons act on every pane at once.
        Press(Find<Button>(window).Single(b => b.Command == vm.ZoomInCommand));
        // One zoom-in step gives magnification 1.5 on both panes; two zoom-out steps then give 1.5
        // / 1.5 / 1.5 = 1/1.5, compared to six decimal places.
        Assert.All(views, v => Assert.Equal((false, 1.5), (v.IsFitted, v.Magnification)));
        Press(Find<Button>(window).Single(b => b.Command == vm.ZoomOutCommand));
        Press(Find<Button>(window).Single(b => b.Command == vm.ZoomOutCommand));
        Assert.All(views, v => Assert.Equal(1 / 1.5, v.Magnification, 6));
        Press(Find<Button>(window).Single(b => b.Command == vm.ActualSizeCommand));
        Assert.All(views, v => Assert.Equal(1.0, v.Magnification));
        // The wheel over one pane zooms, and the other pane follows through the view model.
        var centre = views[0].TranslatePoint(new Point(views[0].Bounds.Width / 2, views[0].Bounds.Height / 2), window)!.Value;
        window.MouseWheel(centre, new Vector(0, 1));
        Assert.Equal(1.25, vm.Magnification);
        Assert.Equal(1.25, views[1].Magnification);
        Press(Find<Button>(window).Single(b => b.Command == vm.FitCommand));
        Assert.All(views, v => Assert.True(v.IsFitted));

        // The filmstrip adds a photo as a third pane and takes it away again.
        var strip = window.FindControl<ItemsControl>("Filmstrip")!;
        var third = group.Members[3];
        var thirdButton = Find<Button>(strip).Single(b => b.CommandParameter == third);
        // Pressing a filmstrip photo adds it as the third pane and sets IsSlot3; pressing the same
        // button again takes it out of the comparison.
        Press(thirdButton);
        await Until(() => Find<SyncImageView>(window).Count == 3);
        Assert.True(third.IsSlot3);
        Press(thirdButton);
        await Until(() => Find<SyncImageView>(window).Count == 2);
        Assert.False(third.IsInComparison);

        // The arrow keys cycle the last pane through the photos not yet compared.
        window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        await Until(() => vm.Panes[1].Member == third);
        window.KeyPress(Key.Left, RawInputModifiers.None, PhysicalKey.ArrowLeft, null);
        await Until(() => vm.Panes[1].Member == group.Members[2]);

        // A pane's checkbox marks its photo, and its crown makes it the group's keeper.
        var challenger = vm.Panes[1].Member;
        // The check box is chosen by its visibility and by the second pane as its DataContext;
        // setting IsChecked writes through to the member's selection.
        var mark = Find<CheckBox>(window).Single(c => c.IsVisible && c.DataContext == vm.Panes[1]);
        mark.IsChecked = false;
        Assert.False(challenger.IsSelected);
        mark.IsChecked = true;
        Assert.True(challenger.IsSelected);
        // The crown is the visible iconTool-class button whose parameter is the challenger.
        Press(Find<Button>(window).Single(b => b.Classes.Contains("iconTool") && b.IsVisible && b.CommandParameter == challenger));
        Assert.True(challenger.IsKeeper);
        Assert.False(keeper.IsKeeper);
        // The new keeper's file id is also written to the underlying group.
        Assert.Equal(challenger.File.Id, group.Group.KeeperId);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DuelPitsTheKeeperAgainstEachChallengerAndTheGroupFollows()
    {
        var group = Group(4);
        // Members[0] starts as keeper, as asserted next, and the other three are the challengers
        // in member order.
        var (king, c1, c2, c3) = (group.Members[0], group.Members[1], group.Members[2], group.Members[3]);
        Assert.True(king.IsKeeper);
        // Clearing the selection first means every selection seen below comes from a duel decision
        // alone.
        group.SelectNoneCommand.Execute(null);
        // Duel mode with no photo given starts with the keeper against the first challenger.
        var vm = new CompareViewModel(group, null, new InspectionImageService(), duel: true);
        var window = new CompareWindow { DataContext = vm };
        window.Show();
        Button Named(string name) => window.FindControl<Button>(name)!;
        Assert.Equal([king, c1], vm.Panes.Select(p => p.Member));

        // Keeping the king marks c1 and brings c2; promoting then crowns c2, marks the old king
        // and brings c3.
        Press(Named("KeepKingButton"));
        await Until(() => vm.Panes[1].Member == c2);
        Assert.True(c1.IsSelected);
        Press(Named("PromoteButton"));
        await Until(() => vm.Panes[1].Member == c3);
        Assert.Equal(c2, vm.Panes[0].Member);
        Assert.True(c2.IsKeeper);
        Assert.True(king.IsSelected);

        // Undo gives the crown back and brings the same challenger again.
        Press(Named("UndoDuelButton"));
        await Until(() => vm.Panes[1].Member == c2);
        Assert.True(king.IsKeeper);
        Assert.False(king.IsSelected);
        Assert.False(c2.IsKeeper);

        Press(Named("PromoteButton"));
        await Until(() => vm.Panes[1].Member == c3);
        // Keeping both against the last challenger ends the duel.
        Press(Named("KeepBothButton"));
        await Until(() => vm.IsDuelFinished);

        // Once finished, the decision buttons are disabled, progress is 100, and a visible summary
        // names c2 as the keeper.
        Assert.False(Named("KeepKingButton").IsEnabled);
        Assert.Equal(100, vm.DuelProgressValue);
        var summary = Find<TextBlock>(window).Single(t => t.Text == vm.DuelSummaryText);
        Assert.True(summary.IsEffectivelyVisible);
        Assert.Contains(c2.FileName, vm.DuelSummaryText);
        Assert.Equal(c2.File.Id, group.Group.KeeperId);
        // The old king and c1 are the only selected members, so SelectedCount is 2.
        Assert.Equal([king, c1], group.Members.Where(m => m.IsSelected));
        Assert.Equal(2, group.SelectedCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TriageDecidesOnePhotoAtATimeWithUndoAndAFinishedScreen()
    {
        var group = Group(4);
        var members = group.Members.ToList();
        var favorites = new List<(long, bool)>();
        // The callback records each favourite change as a (file id, on) pair.
        var vm = new TriageViewModel(group, new InspectionImageService(), (id, on) => favorites.Add((id, on)));
        var window = new TriageWindow(vm);
        window.Show();
        await Until(() => vm.CurrentImage is not null && !vm.IsLoading);
        var round = Find<Button>(window).Where(b => b.Classes.Contains("round")).ToList();
        Button Kind(string kind) => round.First(b => b.Classes.Contains(kind));
        // The first photo shown is the group's best shot.
        Assert.True(vm.IsBestShot);

        // Keep, remove and favourite on the first three photos give one of each, and 3 of 4
        // decided gives progress 75.
        Click(Kind("keep"));
        await Until(() => vm.Current == members[1]);
        Click(Kind("remove"));
        await Until(() => vm.Current == members[2]);
        Click(Kind("favorite"));
        await Until(() => vm.Current == members[3]);
        Assert.Equal((1, 1, 1), (vm.KeptCount, vm.RemovedCount, vm.FavoriteCount));
        Assert.Equal(75, vm.Progress);
        // The favourited photo is marked as favourite and not selected.
        Assert.True(members[2].IsFavorite);
        Assert.False(members[2].IsSelected);

        // Undo takes back the favourite and shows that photo again.
        Assert.True(Kind("minor").IsEnabled);
        // The minor-class round button undoes the last decision.
        Click(Kind("minor"));
        await Until(() => vm.Current == members[2]);
        Assert.False(members[2].IsFavorite);
        Assert.True(members[2].IsSelected);
        Assert.Equal(0, vm.FavoriteCount);

        Click(Kind("keep"));
        await Until(() => vm.Current == members[3]);
        Click(Kind("remove"));
        await Until(() => vm.IsFinished);
        Assert.Equal(100, vm.Progress);
        Assert.False(window.FindControl<SyncImageView>("Card")!.IsVisible);
        Assert.Contains(Find<StackPanel>(window), p => p.Classes.Contains("overlayCard") && p.IsVisible);
        // The two removed photos, members[1] and members[3], are the only selected ones.
        Assert.Equal([members[1], members[3]], group.Members.Where(m => m.IsSelected));
        Assert.Equal(2, group.SelectedCount);
        // File 3, the third member, was favourited once and then unfavourited by the undo.
        Assert.Equal([(3L, true), (3L, false)], favorites);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TriageNeverMarksTheBestShot()
    {
        // With two photos, removing the first one, the best shot, leaves it current and
        // unselected, with nothing to undo.
        var group = Group(2);
        var vm = new TriageViewModel(group, new InspectionImageService());
        await vm.RemoveAsync();
        Assert.Equal(group.Members[0], vm.Current);
        Assert.False(group.Members[0].IsSelected);
        Assert.False(vm.CanUndo);
    }
}
