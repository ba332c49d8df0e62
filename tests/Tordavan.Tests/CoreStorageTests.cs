/*
 * Tests for the storage layer: the library database opened by TordavanDatabase, the repositories
 * over it for media, groups and the action log, and the per-user GlobalStore holding the library
 * registry, settings and statistics. Each test instance works in its own temp folder, deleted on
 * Dispose, and opens fresh files there. Several tests follow scan runs: files are upserted or
 * touched with a run id, and files not seen in a run are then swept. Statistics tests mirror
 * figures from a library into the store and clear them with a reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Settings;
using Tordavan.Core.Statistics;
using Tordavan.Core.Storage;
using Tordavan.Core.Vision;
using Xunit;

namespace Tordavan.Tests;

/// <summary>The library file, the per-user store and what is kept in them.</summary>
public sealed class CoreStorageTests : IDisposable
{
    /// <summary>
    /// A new uniquely named temp folder for each instance; At builds file paths inside it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tordavan-storage-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string At(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Photo gives a file with a fixed UTC modification time, JPEG format and Signature stage, and
    /// a size of 100 unless told otherwise.
    /// </summary>
    private static MediaFile Photo(string path, long size = 100) => new()
    {
        Path = path,
        SizeBytes = size,
        ModifiedUtc = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc),
        Format = MediaFormat.Jpeg,
        Stage = AnalysisStage.Signature,
    };

    [Fact]
    public void LibraryIsCreatedWithItsSchemaReopenedCompactedAndCopied()
    {
        // The sub folder does not exist yet, and Open still creates the file there, as the
        // File.Exists check shows.
        string path = At("sub/lib.db");
        using (var db = TordavanDatabase.Open(path))
        {
            // Writes one row with raw SQL, outside the repositories.
            db.Execute("INSERT INTO media_file(path, size_bytes, mtime_ticks, format, stage) VALUES('/a.jpg', 1, 2, 1, 1);");
            db.SetSetting("k", "v");
        }
        Assert.True(File.Exists(path));

        using var again = TordavanDatabase.Open(path);
        Assert.Equal(path, again.FilePath);
        Assert.Equal("v", again.GetSetting("k"));
        // Compact and CopyTo run on an open library, and the copy opens as a library of its own
        // holding the single inserted row.
        again.Compact();
        string copy = At("backup/copy.db");
        again.CopyTo(copy);
        using var copied = TordavanDatabase.Open(copy);
        Assert.Single(new MediaRepository(copied).LoadAll(AnalysisStage.None));
    }

    [Fact]
    public void MediaRoundTripsAndAReScanKeepsFavouriteAndKeeperChoice()
    {
        using var db = TordavanDatabase.Open(At("lib.db"));
        var media = new MediaRepository(db);
        var file = Photo("/photos/a.jpg");
        // The hash, time, shot data and flags are filled so each can be compared after reloading;
        // PHash at ulong.MaxValue uses all 64 bits.
        file.Sha256 = [1, 2, 3];
        file.PHash = ulong.MaxValue;
        file.TakenAt = new DateTime(2020, 1, 2, 3, 4, 5);
        file.Shot = new ShotData(2.8, 0.01, 400, 35, 52);
        file.Faces = 0;
        file.EyeScore = 0.5f;
        file.Flags = MediaFlags.NoExif | MediaFlags.Blurry;
        // UpsertBatch writes the new row's id back onto the MediaFile.
        media.UpsertBatch([file], media.NextRunId());
        Assert.NotEqual(0, file.Id);

        var loaded = Assert.Single(media.LoadAll(AnalysisStage.Metadata));
        Assert.Equal(file.Path, loaded.Path);
        Assert.Equal(file.ModifiedUtc, loaded.ModifiedUtc);
        Assert.Equal(file.Sha256, loaded.Sha256);
        Assert.Equal(ulong.MaxValue, loaded.PHash);
        Assert.Equal(file.TakenAt, loaded.TakenAt);
        Assert.Equal(file.Shot, loaded.Shot);
        Assert.Equal(file.Flags, loaded.Flags);
        Assert.Equal(0.5f, loaded.EyeScore);
        // The path index reports VisionRead true for this file, whose Faces value is 0.
        Assert.True(media.LoadIndex()["/photos/a.jpg"].VisionRead);

        var chosen = new DateTime(2025, 3, 3, 0, 0, 0, DateTimeKind.Utc);
        media.SetFavorites(new Dictionary<long, bool> { [file.Id] = true });
        media.SetKeeperChoice(file.Id, chosen);
        // A rescan of the same path with a different size updates the row: the id is reused, the
        // size changes, and favourite and keeper choice stay.
        var rescanned = Photo("/photos/a.jpg", size: 200);
        media.UpsertBatch([rescanned], media.NextRunId());

        var after = Assert.Single(media.LoadAll(AnalysisStage.None));
        Assert.Equal(file.Id, rescanned.Id);
        Assert.Equal(200, after.SizeBytes);
        Assert.True(after.IsFavorite);
        Assert.Equal(chosen, after.KeeperChosenUtc);
    }

    [Fact]
    public void ScanSweepRemovesOnlyFilesNotSeenThisRun()
    {
        using var db = TordavanDatabase.Open(At("lib.db"));
        var media = new MediaRepository(db);
        MediaFile a = Photo("/a.jpg"), b = Photo("/b.jpg"), c = Photo("/c.jpg");
        // All three files are saved in one run, and c gets a detected subject.
        media.UpsertBatch([a, b, c], media.NextRunId());
        media.SaveSubjects([(c.Id, [new DetectedSubject("face", 0.9f, 1, 2, 3, 4)])]);

        // In the next run a is upserted again, b is only touched, and c is neither; RemoveVanished
        // then drops c and its subjects.
        long run = media.NextRunId();
        media.UpsertBatch([Photo("/a.jpg")], run);
        media.TouchRun([b.Id], run);
        media.RemoveVanished(run);

        Assert.Equal(["/a.jpg", "/b.jpg"], media.LoadAll(AnalysisStage.None).Select(f => f.Path));
        Assert.Empty(media.LoadSubjects(c.Id));
    }

    [Fact]
    public void EyeThresholdIsReappliedFromStoredFaces()
    {
        using var db = TordavanDatabase.Open(At("lib.db"));
        var media = new MediaRepository(db);
        var file = Photo("/p.jpg");
        file.Faces = 2;
        file.EyesClosed = 0;
        media.UpsertBatch([file], 1);
        media.SaveSubjects([(file.Id, [
            new DetectedSubject(DetectedSubject.FaceLabel, 0.9f, 0, 0, 10, 10, EyeScore: 0.7f),
            new DetectedSubject(DetectedSubject.FaceLabel, 0.9f, 20, 0, 10, 10, EyeScore: 0.8f, EyesCovered: true)])]);

        // Faces score 0.7 and 0.8, the second covered. At 0.5 both count, giving 2; ignoring
        // covered eyes gives 1; at 0.9 neither counts and the flag clears; each call returns 1
        // while values change, and the last returns 0.
        Assert.Equal(1, media.ReapplyEyeThreshold(0.5f, ignoreCovered: false));
        Assert.Equal(2, media.LoadAll(AnalysisStage.None)[0].EyesClosed);
        Assert.Equal(1, media.ReapplyEyeThreshold(0.5f, ignoreCovered: true));
        Assert.Equal(1, media.LoadAll(AnalysisStage.None)[0].EyesClosed);
        Assert.Equal(1, media.ReapplyEyeThreshold(0.9f, ignoreCovered: true));
        var cleared = media.LoadAll(AnalysisStage.None)[0];
        Assert.Equal(0, cleared.EyesClosed);
        Assert.False(cleared.Has(MediaFlags.EyesClosed));
        Assert.Equal(0, media.ReapplyEyeThreshold(0.9f, ignoreCovered: true));
    }

    [Fact]
    public void GroupsComeBackWithKeeperAndPartnersAndLoseVanishedMembers()
    {
        using var db = TordavanDatabase.Open(At("lib.db"));
        var media = new MediaRepository(db);
        MediaFile jpg = Photo("/x.jpg"), raw = Photo("/x.cr2"), other = Photo("/y.jpg"), gone = Photo("/z.jpg");
        media.UpsertBatch([jpg, raw, other, gone], 1);
        var group = new CandidateGroup
        {
            Kind = GroupKind.VisualDuplicate,
            Members = [jpg, raw, other],
            KeeperId = jpg.Id,
            Sidecars = new Dictionary<long, long> { [jpg.Id] = raw.Id, [raw.Id] = jpg.Id },
        };
        // CandidateCount is 1 here: of three members, jpg is the keeper and raw is paired with it,
        // leaving other.
        Assert.Equal(1, group.CandidateCount);
        // lost holds other and gone; the index passed to LoadAll leaves out gone, and only the
        // first group comes back.
        var lost = new CandidateGroup { Kind = GroupKind.ExactDuplicate, Members = [other, gone], KeeperId = gone.Id };
        new GroupRepository(db).Replace([group, lost]);

        var index = media.LoadAll(AnalysisStage.None).Where(f => f.Id != gone.Id).ToDictionary(f => f.Id);
        var loaded = Assert.Single(new GroupRepository(db).LoadAll(index));
        Assert.Equal(group.Id, loaded.Id);
        Assert.Equal(jpg.Id, loaded.KeeperId);
        // PartnerOf returns the paired id, or 0 for a member without a partner.
        Assert.Equal(raw.Id, loaded.PartnerOf(jpg.Id));
        Assert.Equal(0, loaded.PartnerOf(other.Id));
        Assert.Equal(3, loaded.Members.Count);
    }

    [Fact]
    public void RegistryRemembersListsForgetsAndKeepsThePathAsGiven()
    {
        using var store = GlobalStore.Open(At("global.db"));
        var registry = new LibraryRegistry(store);
        string upper = At("Photos.db"), lower = At("photos.db");
        long first = registry.Register(upper);
        Assert.Equal(first, registry.Register(upper));
        registry.Current = upper;

        // Paths that differ only in case get separate entries; the check runs only outside Windows
        // and macOS, whose usual file systems ignore case.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            long second = registry.Register(lower);
            Assert.NotEqual(first, second);
            Assert.Equal([upper, lower], registry.All().Select(l => l.Path).Order(StringComparer.Ordinal));
            registry.Forget(second);
        }

        var remaining = Assert.Single(registry.All());
        Assert.Equal(upper, remaining.Path);
        // The label is the file name without its extension.
        Assert.Equal("Photos", remaining.Label);
        Assert.Equal(upper, registry.Current);
        Assert.Equal(first, registry.IdOf(upper));
    }

    [Fact]
    public void LibraryCheckReportsMissingAndChangedFiles()
    {
        string root = At("root");
        Directory.CreateDirectory(root);
        string kept = Path.Combine(root, "kept.jpg"), changed = Path.Combine(root, "changed.jpg"), missing = Path.Combine(root, "missing.jpg");
        // Three files under root plus one row under a folder that does not exist; then changed
        // grows to 20 bytes and missing is deleted.
        foreach (string p in new[] { kept, changed, missing }) File.WriteAllBytes(p, new byte[10]);
        MediaFile Scanned(string p) => new()
        {
            Path = p, SizeBytes = 10, ModifiedUtc = File.GetLastWriteTimeUtc(p), Format = MediaFormat.Jpeg, Stage = AnalysisStage.Metadata,
        };
        using var db = TordavanDatabase.Open(At("lib.db"));
        new MediaRepository(db).UpsertBatch([Scanned(kept), Scanned(changed), Scanned(missing), Scanned("/offline-drive/x.jpg")], 1);
        File.WriteAllBytes(changed, new byte[20]);
        File.Delete(missing);

        // Run counts the 3 files under the existing root, finds 1 missing and 1 changed, skips the
        // row under the absent root, and reports that root.
        var status = LibraryCheck.Run(db, [root, "/offline-drive"]);

        Assert.Equal(3, status.Total);
        Assert.Equal(1, status.Missing);
        Assert.Equal(1, status.Changed);
        Assert.Equal(1, status.SkippedOffline);
        Assert.Equal(["/offline-drive"], status.MissingRoots);
    }

    [Fact]
    public void ActionsComeBackBySessionAndStatisticsLiveInTheStoreUntilReset()
    {
        using var db = TordavanDatabase.Open(At("lib.db"));
        using var store = GlobalStore.Open(At("global.db"));
        var log = new ActionLogRepository(db);
        ActionRecord Log(string session, long file, ActionStatus status)
        {
            // Log appends a record and then sets its status, with a trash target only when Done.
            var record = new ActionRecord { SessionId = session, FileId = file, OriginalPath = $"/p/{file}.jpg", Kind = ActionKind.Trash, SizeBytes = 1000 };
            log.Append(record);
            log.UpdateStatus(record.Id, status, status == ActionStatus.Done ? $"/trash/{file}.jpg" : null);
            return record;
        }
        Log("s1", 1, ActionStatus.Done);
        var undone = Log("s1", 2, ActionStatus.Done);
        Log("s2", 3, ActionStatus.Failed);
        // Undone is set with a null target, yet the earlier trash path is still read back below.
        log.UpdateStatus(undone.Id, ActionStatus.Undone, null, null);

        var s1 = log.BySession("s1");
        Assert.Equal([1L, 2L], s1.Select(r => r.FileId));
        Assert.Equal("/trash/2.jpg", s1[1].TargetPath);
        Assert.Equal(ActionStatus.Undone, s1[1].Status);
        // Session s1 counts 1 completed action: the other one was undone.
        Assert.Equal(1, log.Sessions().Single(s => s.SessionId == "s1").Completed);
        // Only file 1 still has a Done action: file 2 was undone and file 3 failed.
        Assert.Equal([1L], log.LatestDoneByFile().Keys);

        // The library must be registered in the store to get the id that the mirrored figures are
        // filed under.
        long id = new LibraryRegistry(store).Register(db.FilePath);
        // Sync returns 3 on both calls, and the balance then shows 1000 bytes trashed, 1000
        // restored and one session.
        Assert.Equal(3, CleanupMirror.Sync(store, db, id));
        Assert.Equal(3, CleanupMirror.Sync(store, db, id));
        var repo = new StatisticsRepository(db, store);
        var balance = repo.Balance(0, 0);
        Assert.Equal((1000L, 1000L, 1), (balance.TrashedBytes, balance.RestoredBytes, balance.SessionCount));

        // Scan counts, a snapshot of the library's one 500-byte file, and a 300-byte purge all go
        // into the store.
        LifetimeCounters.RecordScan(store, 42);
        new MediaRepository(db).UpsertBatch([Photo("/p/4.jpg", 500)], 1);
        LibrarySnapshot.Capture(store, db, id);
        StatisticsRepository.RecordPurge(store, 300, 2);
        Assert.Equal((42L, 1L), (LifetimeCounters.Read(store).FilesScanned, LifetimeCounters.Read(store).ScanRuns));
        Assert.Equal((1, 500L), LibrarySnapshot.Total(store));
        Assert.Equal(300, repo.Balance(0, 0).FreedBytes);

        // The reset clears counters, snapshot and balance in the store.
        store.ResetStatistics();
        Assert.Equal(new LifetimeTotals(0, 0, null), LifetimeCounters.Read(store));
        Assert.Equal((0, 0L), LibrarySnapshot.Total(store));
        Assert.Equal(0, repo.Balance(0, 0).HandledBytes);
        // Actions logged before the reset are not mirrored again.
        Assert.Equal(0, CleanupMirror.Sync(store, db, id));
    }

    [Fact]
    public void LibraryCountersMoveIntoTheStoreOnce()
    {
        using var db = TordavanDatabase.Open(At("lib.db"));
        using var store = GlobalStore.Open(At("global.db"));
        // The second migration, after the library setting is written again, still leaves 10 files
        // scanned; the purged bytes are copied to the store as the same string.
        db.SetSetting("stats.files_scanned", "10");
        db.SetSetting("stats.purged_bytes", "7");
        LifetimeCounters.MigrateFromLibrary(store, db);
        db.SetSetting("stats.files_scanned", "10");
        LifetimeCounters.MigrateFromLibrary(store, db);
        Assert.Equal(10, LifetimeCounters.Read(store).FilesScanned);
        Assert.Equal("7", store.GetSetting("stats.purged_bytes"));
    }

    [Fact]
    public void SettingsAreReadBackAndTheChosenLanguageIsStored()
    {
        string? before = Environment.GetEnvironmentVariable(TordavanDatabase.PathVariable);
        // With the library path set by the variable, the global store's default path is global.db
        // in the same folder.
        Environment.SetEnvironmentVariable(TordavanDatabase.PathVariable, At("env/lib.db"));
        try
        {
            Assert.Equal(At("env/global.db"), GlobalStore.DefaultPath());
            // Nothing is stored yet in this new location, so there is no language.
            Assert.Null(AppSettings.StoredLanguage());

            using var db = TordavanDatabase.Open(TordavanDatabase.DefaultPath());
            var settings = new AppSettings { Roots = ["/a", "/b"], QuarantineRoot = "/q", MaxWorkers = 3, EyesClosedAbove = 0.25f, IgnoreCoveredEyes = true };
            settings.Save(db, null);
            using (var store = GlobalStore.Open())
            {
                // After MigrateGlobalSettings the quarantine root is gone from the library, yet
                // Load with both sources still returns it.
                AppSettings.MigrateGlobalSettings(store, db);
                Assert.Null(db.GetSetting("settings.quarantine_root"));
                var loaded = AppSettings.Load(db, store);
                Assert.Equal(["/a", "/b"], loaded.Roots);
                Assert.Equal(("/q", 3, 0.25f, true), (loaded.QuarantineRoot, loaded.MaxWorkers, loaded.EyesClosedAbove, loaded.IgnoreCoveredEyes));
            }

            // The language is stored and read back through the same path variable.
            AppSettings.StoreLanguage(Language.Japanese);
            Assert.Equal(Language.Japanese, AppSettings.StoredLanguage());
        }
        finally
        {
            // Restores the variable even when an assertion fails; null removes it if it was unset
            // before.
            Environment.SetEnvironmentVariable(TordavanDatabase.PathVariable, before);
        }
    }
}
