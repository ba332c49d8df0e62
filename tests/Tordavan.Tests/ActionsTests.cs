using Tordavan.Core.Abstractions;
using Tordavan.Core.Actions;
using Tordavan.Core.Grouping;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Platform;
using Tordavan.Core.Sorting;
using Tordavan.Core.Storage;
using Xunit;

namespace Tordavan.Tests;

/// <summary>Tests that set HOME and XDG_DATA_HOME run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class HomeEnvironment
{
    public const string Name = "HOME and XDG";
}

[Collection(HomeEnvironment.Name)]
public sealed class ActionsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("tordavan-actions-").FullName;
    readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly TordavanDatabase _db;
    readonly QuarantineStore _quarantine;
    readonly ITrashService _trash = TrashServiceFactory.Create();

    public ActionsTests()
    {
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_dir, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        _db = TordavanDatabase.Open(Path.Combine(_dir, "library.db"));
        _quarantine = new QuarantineStore(Path.Combine(_dir, "quarantine"));
    }

    public void Dispose()
    {
        _db.Dispose();
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_dir, recursive: true);
    }

    string TrashDir => Path.Combine(_dir, "data", "Trash");

    /// <summary>Writes same-content files, stores them and groups them as the program does.</summary>
    CandidateGroup Group(params string[] names)
    {
        var files = names.Select((name, i) =>
        {
            var path = Path.Combine(_dir, "photos", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "same picture");
            return new MediaFile
            {
                Path = path,
                SizeBytes = new FileInfo(path).Length,
                ModifiedUtc = new DateTime(2021, 5, 3, 10, 0, i, DateTimeKind.Utc),
                TakenAt = new DateTime(2021, 5, 3, 12, 0, i),
                Format = MediaFormat.Jpeg,
                Stage = AnalysisStage.Signature,
                Sha256 = new byte[32],
                Width = 40,
                Height = 30,
            };
        }).ToList();
        var media = new MediaRepository(_db);
        media.UpsertBatch(files, media.NextRunId());
        return SelectionPolicy.Create(GroupKind.ExactDuplicate, files);
    }

    static long[] NonKeepers(CandidateGroup g) => [.. g.Members.Where(m => m.Id != g.KeeperId).Select(m => m.Id)];

    ActionOutcome Act(CandidateGroup group, ActionKind kind, params long[] ids)
    {
        var verdict = new SafetyGuard(_trash).Check([group], ids, kind);
        Assert.Empty(verdict.Rejected);
        return new ActionExecutor(_db, _trash, _quarantine)
            .Execute(ActionExecutor.NewSessionId(), verdict.Approved, kind);
    }

    [Fact]
    public void SafetyGuard_approves_non_keepers_and_refuses_last_image_and_gone_file()
    {
        var kept = Group("a.jpg", "a copy.jpg", "a (2).jpg");
        var whole = Group("b.jpg", "b copy.jpg");
        var gone = Group("c.jpg", "c copy.jpg");
        var goneFile = gone.Members.Single(m => m.Id != gone.KeeperId);
        File.Delete(goneFile.Path);

        var verdict = new SafetyGuard(_trash).Check(
            [kept, whole, gone], [.. NonKeepers(kept), .. whole.Members.Select(m => m.Id), goneFile.Id], ActionKind.Trash);

        Assert.Equal(NonKeepers(kept).Order(), verdict.Approved.Select(f => f.Id).Order());
        Assert.Equal(3, verdict.Rejected.Count);
        Assert.All(verdict.Rejected.Where(r => whole.Members.Contains(r.File)), r => Assert.Equal(Strings.GuardLastImage, r.Reason));
        Assert.Equal(Strings.GuardFileGone, verdict.Rejected.Single(r => r.File == goneFile).Reason);
    }

    [Fact]
    public void Executor_moves_to_trash_then_quarantine_with_side_files_and_logs_each()
    {
        var group = Group("d.jpg", "d copy.jpg", "d (2).jpg");
        var (first, second) = (group.Members.Single(m => m.FileName == "d copy.jpg"), group.Members.Single(m => m.FileName == "d (2).jpg"));
        File.WriteAllText(first.Path + ".xmp", "<xmp/>");

        var trashed = Act(group, ActionKind.Trash, first.Id);
        Assert.Equal((1, 0), (trashed.Done, trashed.Failed));
        Assert.False(File.Exists(first.Path));
        Assert.False(File.Exists(first.Path + ".xmp"));
        Assert.True(File.Exists(Path.Combine(TrashDir, "files", "d copy.jpg")));
        Assert.True(File.Exists(Path.Combine(TrashDir, "files", "d copy.jpg.xmp")));
        var info = File.ReadAllText(Path.Combine(TrashDir, "info", "d copy.jpg.trashinfo"));
        Assert.StartsWith("[Trash Info]\nPath=" + first.Directory + "/d%20copy.jpg\nDeletionDate=", info);

        var quarantined = Act(group, ActionKind.Quarantine, second.Id);
        Assert.Equal(1, quarantined.Done);
        Assert.True(File.Exists(_quarantine.MapPath(second.Path)));
        var entry = Assert.Single(_quarantine.Load().Entries);
        Assert.Equal((second.Path, second.SizeBytes, quarantined.SessionId), (entry.OriginalPath, entry.SizeBytes, entry.SessionId));

        var log = new ActionLogRepository(_db);
        var trashLog = log.BySession(trashed.SessionId);
        Assert.Equal([first.Path, first.Path + ".xmp"], trashLog.Select(r => r.OriginalPath).Order());
        Assert.All(trashLog, r => Assert.Equal(ActionStatus.Done, r.Status));
        Assert.Equal(_quarantine.MapPath(second.Path), Assert.Single(log.BySession(quarantined.SessionId)).TargetPath);
    }

    [Fact]
    public void Undo_restores_by_file_by_session_and_all()
    {
        var group = Group("e.jpg", "e copy.jpg", "e (2).jpg", "e (3).jpg");
        var files = group.Members.Where(m => m.Id != group.KeeperId).ToList();
        File.WriteAllText(files[0].Path + ".xmp", "<xmp/>");
        Act(group, ActionKind.Trash, files[0].Id);
        var session = Act(group, ActionKind.Quarantine, files[1].Id).SessionId;
        Act(group, ActionKind.Trash, files[2].Id);
        var undo = new UndoService(_db, _quarantine);

        Assert.Equal(2, undo.UndoFile(files[0].Id).Restored);
        Assert.True(File.Exists(files[0].Path) && File.Exists(files[0].Path + ".xmp"));
        Assert.Empty(Directory.GetFiles(Path.Combine(TrashDir, "info"), "e copy*"));

        Assert.Equal(1, undo.UndoSession(session).Restored);
        Assert.True(File.Exists(files[1].Path));
        Assert.Empty(_quarantine.Load().Entries);

        Assert.Equal(1, undo.UndoAll().Restored);
        Assert.All(group.Members, m => Assert.True(File.Exists(m.Path)));
        Assert.Equal(0, undo.UndoAll().Restored);
    }

    [Fact]
    public void Purge_previews_then_deletes_for_good_and_skips_changed_files()
    {
        var group = Group("f.jpg", "f copy.jpg", "f (2).jpg");
        var (a, b) = (group.Members.Single(m => m.FileName == "f copy.jpg"), group.Members.Single(m => m.FileName == "f (2).jpg"));
        Act(group, ActionKind.Quarantine, a.Id, b.Id);
        File.AppendAllText(_quarantine.MapPath(b.Path), " changed");
        var purge = new QuarantinePurge(_quarantine);

        var preview = purge.Preview();
        Assert.Equal((1, a.SizeBytes, 1), (preview.Deleted, preview.BytesFreed, preview.Skipped));
        Assert.True(File.Exists(_quarantine.MapPath(a.Path)));

        var done = purge.Execute(CancellationToken.None);
        Assert.Equal((1, a.SizeBytes, 1), (done.Deleted, done.BytesFreed, done.Skipped));
        Assert.False(File.Exists(_quarantine.MapPath(a.Path)));
        Assert.Equal(b.Path, Assert.Single(_quarantine.Load().Entries).OriginalPath);
        using var store = GlobalStore.Open(Path.Combine(_dir, "global.db"));
        StatisticsRepository.RecordPurge(store, done.BytesFreed, done.Deleted);
        Assert.Equal("1", store.GetSetting("stats.purged_count"));
    }

    [Fact]
    public void Reorganizer_plans_by_year_taken_moves_copies_and_undoes()
    {
        var group = Group("g.jpg", "h.jpg");
        File.WriteAllText(group.Members[0].Path + ".xmp", "<xmp/>");
        var originals = group.Members.Select(m => m.Path).ToList();
        var nodes = new[] { new SortNode("2021-05-03", group.Members) };
        var sorted = Path.Combine(_dir, "sorted");

        var copy = LibraryReorganizer.Plan(nodes, SortAxis.Format, sorted, ActionKind.Export, [Path.Combine(_dir, "photos")]);
        new LibraryReorganizer(_db).Execute(ActionExecutor.NewSessionId(), copy, null, CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(sorted, "Jpeg", "h.jpg")));
        Assert.All(originals, p => Assert.True(File.Exists(p)));

        var plan = LibraryReorganizer.Plan(nodes, SortAxis.Time, sorted, ActionKind.Relocate, [Path.Combine(_dir, "photos")]);
        var day = Path.Combine(sorted, "2021", "2021-05-03");
        Assert.Equal(originals.Select(p => Path.Combine(day, Path.GetFileName(p))), plan.Moves.Select(m => m.TargetPath));
        var outcome = new LibraryReorganizer(_db).Execute(ActionExecutor.NewSessionId(), plan, null, CancellationToken.None);
        Assert.Equal(2, outcome.Done);
        Assert.True(File.Exists(Path.Combine(day, "g.jpg.xmp")));
        Assert.All(originals, p => Assert.False(File.Exists(p)));
        var stored = new MediaRepository(_db).LoadAll(AnalysisStage.None).Select(f => f.Path).ToList();
        Assert.Contains(Path.Combine(day, "h.jpg"), stored);

        new UndoService(_db, _quarantine).UndoSession(outcome.SessionId);
        Assert.All(originals, p => Assert.True(File.Exists(p)));
        Assert.Contains(originals[1], new MediaRepository(_db).LoadAll(AnalysisStage.None).Select(f => f.Path));
    }

    [Fact]
    public void Planner_refuses_moves_inside_own_library_and_numbers_taken_names()
    {
        var group = Group("i.jpg", "sub/i.jpg");
        var nodes = new[] { new SortNode("all", group.Members) };
        var photos = Path.Combine(_dir, "photos");

        var inside = LibraryReorganizer.Plan(nodes, SortAxis.Format, Path.Combine(photos, "sorted"), ActionKind.Relocate, [photos]);
        Assert.Equal(2, inside.Refused.Count);

        var back = LibraryReorganizer.Plan(nodes, SortAxis.Format, photos, ActionKind.Relocate, [photos]);
        Assert.Equal(["i (2).jpg", "i.jpg"], back.Moves.Select(m => Path.GetFileName(m.TargetPath)).Order());
    }

    [Fact]
    public void SingleCopies_count_a_raw_or_mpo_shot_and_its_jpeg_once()
    {
        MediaFile F(long id, string name) => new() { Id = id, Path = "/p/" + name, Format = name.EndsWith(".cr2") ? MediaFormat.RawCr2 : MediaFormat.Jpeg };
        var files = new[] { F(1, "a.cr2"), F(2, "a.jpg"), F(3, "b.mpo"), F(4, "b.jpg") };
        Assert.Equal([1L, 3L], SingleCopies.Find(files, []).Select(f => f.Id));
    }

    [Fact]
    public void CsvExport_writes_keep_remove_undecided_per_file()
    {
        var group = Group("j.jpg", "j copy.jpg", "j (2).jpg");
        var removed = group.Members.First(m => m.Id != group.KeeperId);
        var csv = Path.Combine(_dir, "selection.csv");

        CsvExport.WriteSelection(csv, [group], [removed.Id]);

        var lines = File.ReadAllLines(csv);
        Assert.Equal(Strings.CsvHeader, lines[0]);
        string StateOf(MediaFile f) => lines.Single(l => l.Contains('"' + f.Path + '"')).Split(';')[2];
        Assert.Equal(Strings.CsvKeep, StateOf(group.Members.Single(m => m.Id == group.KeeperId)));
        Assert.Equal(Strings.CsvRemove, StateOf(removed));
        Assert.Equal(Strings.CsvUndecided, StateOf(group.Members.Single(m => m.Id != group.KeeperId && m != removed)));
    }
}
