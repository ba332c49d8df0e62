using Tordavan.Core.Abstractions;
using Tordavan.Core.Actions;
using Tordavan.Core.Grouping;
using Tordavan.Core.Model;
using Tordavan.Core.Pipeline;
using Tordavan.Core.Platform;
using Tordavan.Core.Scanning;
using Tordavan.Core.Settings;
using Tordavan.Core.Sorting;
using Tordavan.Core.Storage;
using Tordavan.Core.Localization;
using Tordavan.Core.Metadata;
using Tordavan.Core.Statistics;
using Tordavan.Core.Vision;
using Microsoft.Data.Sqlite;

namespace Tordavan.App.Services;

/// <summary>
/// Bridges the synchronous Core modules and the asynchronous user interface: every long-running call is moved to a
/// background task, progress is reported back through <see cref="IProgress{T}"/> (which the caller invokes on the
/// dispatcher), and cancellation is threaded through verbatim. The library is opened once and kept open for the
/// session, so every call shares one connection.
/// </summary>
public sealed class LibraryService : IDisposable {
	private TordavanDatabase? _database;
	// The library's own counters survive deleting it: they live in the per-user data directory, next to the config.
	GlobalStore? _global;
	bool _pathChosen;

	/// <summary>Whether the welcome tour has been completed or skipped. Read from the per‑user data directory — like
	/// the language and the custom theme, it belongs to the program and must outlive the library. True while that
	/// store is not open.</summary>
	public bool TourSeen => _global is not { } store || (store.GetSetting(TourKey) ?? "") is { Length: > 0 };

	const string TourKey = "tour_seen";

	/// <summary>Where removed files are kept aside, as the settings name it.</summary>
	public QuarantineStore Quarantine => new(Settings.QuarantineRoot);

	/// <summary>Records the welcome as seen, so it is never shown again — not even for an empty library.</summary>
	public void MarkTourSeen() {
		// A failed write only means the tour is shown again; it must not crash the caller.
		try { _global?.SetSetting(TourKey, "true"); } catch (Exception ex) when (ex is IOException or InvalidOperationException or SqliteException) { }
	}

	/// <summary>Discards the library's contents — the files, the duplicate groups, the scan report — and clears the
	/// scan folders, then compacts the file and records the emptied library in the statistics. The folders themselves
	/// are untouched.</summary>
	public async Task ResetLibraryAsync() {
		// Require throws when nothing is open, before any deletion or settings change takes place.
		var db = Require();
		// One transaction around all three deletions, so a crash mid‑way cannot leave a half‑cleared library.
		await Task.Run(() => {
			using var tx = db.Connection.BeginTransaction();
			// Members go first, then groups, then files, so no row is ever left pointing at one
			// already deleted.
			db.Execute("DELETE FROM group_member;", tx);
			db.Execute("DELETE FROM candidate_group;", tx);
			db.Execute("DELETE FROM media_file;", tx);
			tx.Commit();
			// The scan report is cleared after the commit, outside the transaction, so a crash
			// between the two can leave the report behind an emptied library.
			ScanReportStore.Clear(db);
		}).ConfigureAwait(false);
		// The scan folders belong to the discarded contents, so they go too.
		Settings.Roots = [];
		await SaveSettingsAsync(Settings).ConfigureAwait(false);
		// Without compacting, the freed pages would stay in the file — and a backup copy of a cleared library would be
		// exactly that size. Shrink it before anyone can copy it.
		await Task.Run(db.Compact).ConfigureAwait(false);
		var store = _global;
		if (store is not null) {
			await Task.Run(() => {
				try {
					// Register is called again rather than cached, since the path may not have
					// been recorded yet; it returns the library's id either way.
					long id = new LibraryRegistry(store).Register(DatabasePath);
					LibrarySnapshot.Capture(store, db, id);
				} catch (SqliteException) { /* the statistics start again with the next scan */ }
			}).ConfigureAwait(false);
		}
	}

	/// <summary>Stores new settings for the open library and the per-user store, off the dispatcher.</summary>
	public async Task SaveSettingsAsync(AppSettings settings) {
		var db = Require();
		var store = _global;
		Settings = settings;
		await Task.Run(() => settings.Save(db, store)).ConfigureAwait(false);
	}

	/// <summary>Reads the library's own account of the last scan and its composition, together in one task off the
	/// dispatcher.</summary>
	public Task<FolderReport> LoadFolderReportAsync() {
		var db = Require();
		return Task.Run(() => new FolderReport(ScanReportStore.Load(db), new MediaRepository(db).FormatBreakdown()));
	}

	/// <summary>The last scan's report together with the library's format breakdown.</summary>
	public sealed record FolderReport(ScanReport Scan, IReadOnlyList<FormatCount> Formats);

	/// <summary>Completeness of the last analysis pass — how much of it was degraded. Null before the first pass of
	/// this session.</summary>
	public VisionOutcome? LastVision { get; private set; }

	/// <summary>What the last vision pass achieved — the inputs to the banner that tells the user it used less
	/// evidence than they asked for.</summary>
	public sealed record VisionOutcome(bool Requested, string? Unavailable, int Examined);

	/// <summary>True when the last analysis could not see every scan folder. The roots are the user's own choice
	/// (including external drives, which are allowed to be offline), so an unreachable one is not an error — but
	/// files inside it were not analyzed, and must not be mistaken for files that are duplicates.</summary>
	public IReadOnlyList<string> UnreachableRoots { get; private set; } = [];

	/// <summary>What the last check of the library amounts to.</summary>
	public LibraryStatus? LastStatus { get; private set; }

	/// <summary>Checks which of the library's files are still there. Throws on a damaged library file.</summary>
	public async Task<LibraryStatus> CheckAsync(CancellationToken ct = default) {
		var db = Require();
		// Snapshot so background work off the UI thread never reads the UI‑owned list.
		var roots = Settings.Roots.ToList();
		// The token is passed both to Task.Run and to the check, so a cancellation before the task
		// starts never runs it at all.
		var status = await Task.Run(() => LibraryCheck.Run(db, roots, ct), ct).ConfigureAwait(false);
		LastStatus = status;
		return status;
	}

	/// <summary>Opens the library and, once, the per-user store — together, so they can never disagree about where
	/// the library lives.</summary>
	/// <remarks>Safe to call more than once: the store and the library are opened only while they are missing, and an
	/// open that fails is retried by the next caller.</remarks>
	public async Task OpenAsync() {
		// All opening and switching is serialized by this one mutex, so concurrent opens cannot
		// create two connections.
		await _mutex.WaitAsync().ConfigureAwait(false);
		try {
			// Once alive, the store holds every counter and the library registry — including after another library was
			// chosen, since that is the whole point of switching.
			_global ??= await Task.Run(() => GlobalStore.Open()).ConfigureAwait(false);
			// The store knows which library was chosen last, from this session or an earlier one. Honoring it here —
			// rather than re‑registering a path the core picks — is what makes a choice survive until deliberately
			// changed. An environment variable still wins, so scripted use keeps working.
			if (!_pathChosen && Environment.GetEnvironmentVariable("TORDAVAN_DB") is null or "") {
				var current = new LibraryRegistry(_global).Current;
				// A remembered path whose file has gone is ignored, so the default path is opened
				// instead of a file that no longer exists.
				if (current is { Length: > 0 } && File.Exists(current)) DatabasePath = current;
			}
			// Only a missing connection is opened here. After SwitchToAsync disposes and nulls it,
			// this line opens the newly chosen path; otherwise repeat calls reuse the open
			// library.
			_database ??= await Task.Run(() => TordavanDatabase.Open(DatabasePath)).ConfigureAwait(false);
			// Moving the counters is idempotent, so doing it at every open keeps any library that predates the store
			// covered — one opened by an earlier version, or copied in from elsewhere.
			await Task.Run(() => {
				// Both migrations run on every open and rely on being idempotent. The
				// null-forgiving operators hold because both fields were assigned above, and a
				// failed open throws before reaching this point.
				LifetimeCounters.MigrateFromLibrary(_global!, _database!);
				AppSettings.MigrateGlobalSettings(_global!, _database!);
			}).ConfigureAwait(false);
			// Settings are loaded only after the global settings have been migrated, so values
			// moved out of the library are read from their new home.
			Settings = AppSettings.Load(_database, _global);
			if (_global is { } store) {
				var registry = new LibraryRegistry(store);
				long id = registry.Register(DatabasePath);
				// Recording the path as current is what the next session's OpenAsync honors,
				// through the registry check above.
				registry.Current = DatabasePath;
				// Keep a snapshot of what the library contains, so its contribution survives deleting it. Done here —
				// every time the library is opened — because an older version, or the migration just above, can leave
				// it unrecorded; the merge is keyed per library, so doing it again updates rather than duplicates.
				var db = _database;
				await Task.Run(() => {
					try {
						CleanupMirror.Sync(store, db, id);
						LibrarySnapshot.Capture(store, db, id);
					} catch (SqliteException) { /* the library's own counters still show it */ }
				}).ConfigureAwait(false);
			}
		} finally { _mutex.Release(); }
	}

	/// <summary>Switches to another library: waits for any in‑flight open, closes the current library, forgets what
	/// was computed from it and opens the chosen path.</summary>
	public async Task SwitchToAsync(string path) {
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		await _mutex.WaitAsync().ConfigureAwait(false);
		try {
			// The old connection is disposed inside the mutex, so no concurrent OpenAsync can hand
			// out a connection while it is being closed.
			_database?.Dispose();
			_database = null;
			// The path is normalized to a full path, so the registry can match one library reached
			// by relative and absolute spellings alike.
			DatabasePath = Path.GetFullPath(path);
			_pathChosen = true;
			// Nothing computed from the old library applies to the new one — the engine status is about what that
			// library lost, and the narrowing checks about what it contains. Without clearing them the banner would
			// keep warning about a library the user has just replaced.
			LastVision = null;
			UnreachableRoots = [];
			LastStatus = null;
		} finally { _mutex.Release(); }
		// OpenAsync takes the mutex itself, and SemaphoreSlim is not reentrant, so it must be
		// called after the release above.
		await OpenAsync().ConfigureAwait(false);
	}

	/// <summary>Copies the library's database file to <paramref name="targetPath"/>.</summary>
	public async Task CopyLibraryAsync(string targetPath) {
		var db = Require();
		await Task.Run(() => db.CopyTo(targetPath)).ConfigureAwait(false);
	}

	public AppSettings Settings { get; private set; } = new();

	/// <summary>Every library known to this user, for the picker. Null before the first open.</summary>
	public LibraryRegistry? Libraries => _global is null ? null : new(_global);

	private readonly SemaphoreSlim _mutex = new(1, 1);

	public string DatabasePath { get; private set; } = TordavanDatabase.DefaultPath();

	/// <summary>Runs detection and grouping off the dispatcher, on the library opened for the session.</summary>
	public Task<GroupingResult> AnalyzeAsync(IReadOnlyList<string> roots, AnalysisStage targetStage, bool detectSubjects, IProgress<AnalysisProgress>? progress, CancellationToken ct) {
		var db = Require();
		var options = new PipelineOptions {
			Scan = new ScanOptions { Roots = roots, ExcludedPaths = [Settings.QuarantineRoot] },
			TargetStage = targetStage,
			// Clamped in both directions: a hand‑edited config should never reach the pipeline at zero or above the
			// machine's cores.
			Workers = Math.Clamp(Settings.MaxWorkers, 1, AppSettings.AvailableCores),
			EyesClosedAbove = Settings.EyesClosedAbove,
			IgnoreCoveredEyes = Settings.IgnoreCoveredEyes,
			Grouping = Settings.ToGroupingOptions(),
			// No model below the signature stage, where vision runs.
			DetectSubjects = detectSubjects && targetStage >= AnalysisStage.Signature,
		};
		return Task.Run(async () => {
			var pipeline = new AnalysisPipeline(db, options);
			var result = await pipeline.RunAsync(progress, ct).ConfigureAwait(false);
			// These are assigned from the pool thread that ran the pipeline; the UI reads them
			// only after awaiting the returned task.
			LastVision = new VisionOutcome(options.DetectSubjects, pipeline.VisionUnavailable, pipeline.VisionExamined);
			UnreachableRoots = pipeline.UnreachableRoots;
			// One pass counts once — here, where it actually ran. A cancelled pass never gets this far.
			if (_global is { } store) {
				// The scan is counted before the snapshot, and outside its try block, so a failed
				// snapshot never loses the count.
				LifetimeCounters.RecordScan(store, pipeline.Enumerated);
				try {
					long id = new LibraryRegistry(store).Register(DatabasePath);
					LibrarySnapshot.Capture(store, db, id);
				} catch (SqliteException) { /* counted; the graph returns on the next capture */ }
			}
			return result;
		}, ct);
	}

	/// <summary>Per‑object detections for one file. Off the UI thread: the read is small, but every other call into
	/// this service is, and the UI thread is never allowed to touch the connection.</summary>
	public Task<IReadOnlyList<DetectedSubject>> LoadSubjectsAsync(long mediaId)
		=> Task.Run<IReadOnlyList<DetectedSubject>>(() => {
			try { return new MediaRepository(Require()).LoadSubjects(mediaId); }
			catch (InvalidOperationException) { return []; } catch (SqliteException) { return []; }
		});

	/// <summary>Re‑judge every completed file against a new "eyes close" threshold and set of options — a re‑query, not
	/// a re‑scan, the same way a grouping threshold already works. Returns how many files flipped.</summary>
	public Task<int> ReapplyEyeThresholdAsync(float above, bool ignoreCovered)
		=> Task.Run<int>(() => {
			try { return new MediaRepository(Require()).ReapplyEyeThreshold(above, ignoreCovered); } catch (InvalidOperationException) { return 0; } catch (SqliteException) { return 0; }
		});

	/// <summary>Rebuilds the in‑memory view of the current data: the files (at least at detail level) and the
	/// persisted groups.</summary>
	public Task<LoadedLibrary> LoadAsync() {
		return Task.Run(() => {
			var db = Require();
			var media = new MediaRepository(db);
			// Loading at Metadata makes the index complete for every file a group can reference, so
			// groups resolve their members.
			var all = media.LoadAll(AnalysisStage.Metadata); // every file the pipeline has walked, whatever stage it reached
			// ToDictionary throws on a duplicate key, so this relies on file ids being unique.
			var index = all.ToDictionary(f => f.Id);
			var groups = new GroupRepository(db).LoadAll(index);
			return new LoadedLibrary(all, groups, media.Statistics());
		});
	}

	/// <summary>
	/// Persists a favorite flag. Favorites are library state — they must outlive a session. A thin wrapper over the
	/// repository's batch setter, so the display and the batch action share one code path.
	/// </summary>
	public Task SetFavoriteAsync(long fileId, bool value) {
		var db = Require();
		return Task.Run(() => new MediaRepository(db).SetFavorites(new Dictionary<long, bool> { [fileId] = value }));
	}

	/// <summary>Records when a file was chosen as its group's keeper.</summary>
	public Task SetKeeperAsync(long fileId, DateTime chosenUtc) {
		var db = Require();
		return Task.Run(() => new MediaRepository(db).SetKeeperChoice(fileId, chosenUtc));
	}

	/// <summary>Reads the timestamps and settings out of the library's files into the columns the date axis and the
	/// lens filter sort by.</summary>
	public Task<int> BackfillShotDataAsync(IProgress<(int Done, int Total)>? progress, CancellationToken ct)
		=> Task.Run(() => ShotDataBackfill.Run(DatabasePath, progress, ct), ct);

	/// <summary>Every action run so far — what the History screen lists.</summary>
	public Task<IReadOnlyList<SessionSummary>> SessionsAsync()
		=> Task.Run<IReadOnlyList<SessionSummary>>(() => new ActionLogRepository(Require()).Sessions());

	/// <summary>Puts a removed file back from the action history.</summary>
	public Task<UndoOutcome> UndoFileAsync(long fileId) {
		var db = Require();
		var quarantine = Quarantine;
		return Task.Run(() => {
			var outcome = new UndoService(db, quarantine).UndoFile(fileId);
			// MirrorCleanup swallows only SQLite errors, so the undo outcome is still returned
			// when syncing fails.
			MirrorCleanup(); // The library's share of the cleanup statistics follows the undo.
			return outcome;
		});
	}

	/// <summary>
	/// For every file, the latest completed action recorded for it — the app's own record of what happened to a file,
	/// rather than a guess from the current screen.
	/// </summary>
	public Task<IReadOnlyDictionary<long, ActionRecord>> RemovedFilesAsync() {
		var db = Require();
		return Task.Run<IReadOnlyDictionary<long, ActionRecord>>(
			() => new ActionLogRepository(db).LatestDoneByFile());
	}

	/// <summary>Plans filing the given sort nodes under <paramref name="targetRoot"/> along <paramref name="axis"/>.
	/// </summary>
	public Task<ReorganizePlan> PlanReorganizeAsync(IReadOnlyList<SortNode> nodes, SortAxis axis, string targetRoot, ActionKind kind)
	{
		// The analysis roots — where every file's sources already live. Without it, filing one of these files
		// back to its own library is indistinguishable from an intra-library "move", which the planner refuses.
		var sourceRoots = Settings.Roots.ToList();
		// The roots were copied on the calling thread before the task started, so the planner
		// never reads the list the UI owns.
		return Task.Run(() => LibraryReorganizer.Plan(nodes, axis, targetRoot, kind, sourceRoots));
	}

	/// <summary>Runs a prepared plan as a new session.</summary>
	public Task<ReorganizeOutcome> ReorganizeAsync(ReorganizePlan plan, IProgress<ActionTick>? progress, CancellationToken ct)
	{
		var db = Require();
		return Task.Run(() => {
			// Each execution gets a fresh session id, which is the key UndoAsync later undoes by.
			var outcome = new LibraryReorganizer(db).Execute(ActionExecutor.NewSessionId(), plan, progress, ct);
			MirrorCleanup(); // The library's share of the cleanup statistics follows the moves.
			return outcome;
		}, ct);
	}

	/// <summary>Removes one selection through the same safety, logging and — optionally — quarantine path the
	/// duplicate finder uses, so a single file and seven of them cannot disagree about what "removing" means.</summary>
	public Task<ActionOutcome> ExecuteAsync(IReadOnlyList<MediaFile> approved, ActionKind kind, IProgress<ActionTick>? progress, CancellationToken ct) {
		var db = Require();
		var quarantine = Quarantine;
		return Task.Run(() => {
			var outcome = new ActionExecutor(db, Trash, quarantine)
				.Execute(ActionExecutor.NewSessionId(), approved, kind, progress, ct);
			MirrorCleanup(); // The session's freed bytes ride along, so deleting this library cannot undo them.
			return outcome;
		}, ct);
	}

	/// <summary>Refreshes the library's contribution to the cleanup statistics after anything that changed it. Safe
	/// to call where the store is closed or the connection missing — both mean there is nothing to say, and the
	/// library's own numbers stand in the meantime.</summary>
	void MirrorCleanup() {
		var store = _global; var db = _database;
		if (store is null || db is null) return;
		try {
			long id = new LibraryRegistry(store).Register(DatabasePath);
			CleanupMirror.Sync(store, db, id);
		} catch (SqliteException) { /* the next completed session brings it current */ }
	}

	public ITrashService Trash { get; } = TrashServiceFactory.Create();

	/// <summary>Safety verdict for an acted file set. Reads group state, so it runs off the dispatcher.</summary>
	public Task<SafetyVerdict> CheckAsync(IReadOnlyList<CandidateGroup> groups, IReadOnlyCollection<long> selection, ActionKind kind)
		=> Task.Run(() => new SafetyGuard(Trash).Check(groups, selection, kind));

	/// <summary>Undoes one action session.</summary>
	public Task<UndoOutcome> UndoAsync(string sessionId, CancellationToken ct)
	{
		var db = Require();
		var quarantine = Quarantine;
		return Task.Run(() => { var outcome = new UndoService(db, quarantine).UndoSession(sessionId, ct); MirrorCleanup(); return outcome; }, ct);
	}

	/// <summary>The whole history as it stands now.</summary>
	public Task<UndoOutcome> UndoAllAsync(CancellationToken ct)
	{
		var db = Require();
		var quarantine = Quarantine;
		return Task.Run(() => { var outcome = new UndoService(db, quarantine).UndoAll(ct); MirrorCleanup(); return outcome; }, ct);
	}

	/// <summary>What the quarantine holds, without touching it.</summary>
	public Task<PurgeOutcome> PreviewPurgeAsync()
	{
		var quarantine = Quarantine;
		return Task.Run(() => new QuarantinePurge(quarantine).Preview());
	}

	/// <summary>Gives the space back for good, and adds what was freed to the standing totals.</summary>
	public Task<PurgeOutcome> PurgeQuarantineAsync(CancellationToken ct = default)
	{
		var quarantine = Quarantine;
		// No Require() here: a purge only needs the quarantine folder and the per‑user store, so
		// it works with no library open.
		return Task.Run(() =>
		{
			var outcome = new QuarantinePurge(quarantine).Execute(ct);
			// Only a purge that deleted something adds to the standing total.
			if (_global is { } store && outcome.Deleted > 0)
				StatisticsRepository.RecordPurge(store, outcome.BytesFreed, outcome.Deleted);
			return outcome;
		}, ct);
	}

	/// <summary>Everything the Statistics screen shows. Off the dispatcher — and inside one task, so the UI receives a
	/// single consistent snapshot rather than several overlapping reads that were taken at slightly different moments
	/// while the library is changing.</summary>
	public Task<StatisticsData> LoadStatisticsAsync()
	{
		var db = Require();
		var quarantine = Quarantine;
		return Task.Run(() => {
			// What is held right now, as opposed to what was ever — read from the quarantine's record.
			long held = 0; int heldCount = 0;
			try {
				// The quarantine is read through its settings‑named root each time, because
				// Quarantine builds a new store from the current settings on every access.
				var entries = quarantine.Load().Entries;
				heldCount = entries.Count;
				held = entries.Sum(e => e.SizeBytes);
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) {
				// An unreadable quarantine is not fatal for a statistics screen; it counts as empty.
			}
			var repo = new StatisticsRepository(db, _global);
			return new StatisticsData(
				repo.Balance(held, heldCount),
				_global is null ? new(0, 0, null) : LifetimeCounters.Read(_global),
				repo.MonthlyHistory(24),
				repo.ByYear(),
				repo.ByFormat(),
				repo.ByCamera(Strings.StatsNoCamera),
				repo.Span(),
				repo.ByGroupKind(),
				repo.Hotspots(12),
				repo.FocalLengths(),
				repo.IsoValues(),
				repo.Apertures(),
				repo.ByHour(),
				Ueberblick());
		});
	}

	/// <summary>Puts the statistics back to zero, for every library. Not undoable. The open library's current state is
	/// recorded again right away, as the point the statistics start from.</summary>
	public async Task ResetStatisticsAsync()
	{
		var store = _global;
		// With no per‑user store there is nothing to reset; the library's own data is never
		// touched here.
		if (store is null) return;
		// The connection and path are captured first, so a switch that happens during the task
		// cannot mix one library's path with another's connection.
		var db = _database; var path = DatabasePath;
		await Task.Run(() => {
			// The store is reset before the snapshot is captured; the other order would wipe the
			// fresh snapshot straight away.
			store.ResetStatistics();
			// Resetting to an all-zero ledger would only be undone by the next scan — the reading it just refused. The
			// library is what the screen shows right now, so its current state is what a reset is supposed to start from.
			if (db is not null) {
				long id = new LibraryRegistry(store).Register(path);
				LibrarySnapshot.Capture(store, db, id);
			}
		}).ConfigureAwait(false);
	}

	/// <summary>The overview across every recorded library: each one's share, the totals and the formats.</summary>
	AllLibraries Ueberblick()
	{
		var store = _global;
		if (store is null) return AllLibraries.Empty;
		var (files, bytes) = LibrarySnapshot.Total(store);
		return new AllLibraries(LibrarySnapshot.Libraries(store), files, bytes, LibrarySnapshot.Formats(store));
	}

	TordavanDatabase Require()
		=> _database ?? throw new InvalidOperationException(Strings.LibraryNotOpen);

	/// <summary>
	/// The library is closed before the store it reports into, and the mutex last.
	/// </summary>
	public void Dispose() { _database?.Dispose(); _global?.Dispose(); _mutex.Dispose(); }
}
