using System.Diagnostics;
using System.Threading.Channels;
using Tordavan.Core.Abstractions;
using Tordavan.Core.Grouping;
using Tordavan.Core.Hashing;
using Tordavan.Core.Imaging;
using Tordavan.Core.Metadata;
using Tordavan.Core.Model;
using Tordavan.Core.Platform;
using Tordavan.Core.Scanning;
using Tordavan.Core.Storage;
using Tordavan.Core.Vision;

namespace Tordavan.Core.Pipeline;

/// <summary>
/// The read-only analysis pipeline. Three bounded stations run concurrently:
/// enumeration → metadata+hash workers → signature workers → batched writer.
/// Backpressure is structural: every channel is bounded and writers stall when
/// the consumer lags, so memory stays flat on millions of files.
/// </summary>
public sealed class AnalysisPipeline
{
    private readonly TordavanDatabase _db;
    private readonly PipelineOptions _options;
    private readonly IEmbeddingProvider _embeddings;
    /// <summary>
    /// Each stage-2 worker owns its own decoder, and the workers add their counts to ThumbnailHits
    /// and ScaledDecodes under this lock once their loop ends.
    /// </summary>
    private readonly object _decoderStatsLock = new();

    /// <summary>
    /// Workers update these counters with Interlocked and readers use Volatile.Read, so progress
    /// can be sampled from the timer thread without a lock.
    /// </summary>
    private int _enumerated;
    private int _metadataDone;
    private int _signatureDone;
    private int _skipped;
    private int _failed;
    private long _bytesProcessed;
    private int _visionOffered;
    private int _visionExamined;

    public AnalysisPipeline(
        TordavanDatabase db,
        PipelineOptions options,
        IEmbeddingProvider? embeddings = null)
    {
        _db = db;
        _options = options;
        // A null provider is replaced here, so _embeddings is never null afterwards.
        _embeddings = embeddings ?? new NullEmbeddingProvider();
    }

    public ScanReport? LastScan { get; private set; }

    /// <summary>Roots that could not be read, so their files were left alone.</summary>
    public IReadOnlyList<string> UnreachableRoots { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Only final after every stage-2 worker has drained its queue; a value read during a run is
    /// partial.
    /// </summary>
    public int ThumbnailHits { get; private set; }
    public int ScaledDecodes { get; private set; }
    public string? VisionUnavailable { get; private set; }
    public int VisionOffered => Volatile.Read(ref _visionOffered);
    public int VisionExamined => Volatile.Read(ref _visionExamined);
    public int Enumerated => Volatile.Read(ref _enumerated);

    public async Task<GroupingResult> RunAsync(
        IProgress<AnalysisProgress>? progress,
        CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        var media = new MediaRepository(_db);
        long runId = media.NextRunId();
        // The index is loaded once before enumeration, so the skip decision sees the state as it
        // was before this run started.
        IReadOnlyDictionary<string, KnownFile> known = media.LoadIndex();

        var toStage2 = Channel.CreateBounded<MediaFile>(
            new BoundedChannelOptions(_options.ChannelCapacity)
            {
                SingleWriter = false,
                SingleReader = false,
                FullMode = BoundedChannelFullMode.Wait
            });

        // A second, roomier stage carries Stage-1 results, so a slow writer
        // backpressures up to the workers and beyond to decoding, rather than
        // parking finished metadata in an unbounded queue.
        var toWriter = Channel.CreateBounded<MediaFile>(
            new BoundedChannelOptions(_options.ChannelCapacity * 2)
            {
                SingleWriter = false,
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait
            });

        // Only the enumeration task writes here, so SingleWriter holds.
        var scanned = Channel.CreateBounded<ScannedFile>(
            new BoundedChannelOptions(_options.ChannelCapacity)
            {
                SingleWriter = true,
                SingleReader = false,
                FullMode = BoundedChannelFullMode.Wait
            });

        var unchangedIds = new List<long>();
        var unchangedLock = new object();

        // The writer starts before any producer so toWriter always has a reader. It is started
        // with CancellationToken.None so it still runs and flushes after cancellation.
        Task writerTask = Task.Run(() => WriteLoopAsync(toWriter.Reader, media, runId, ct), CancellationToken.None);

        // The reporter ticks every 200 ms and must be disposed on every exit path. The finally
        // below does that.
        IDisposable reporter = StartReporter(progress, stopwatch, ct);

        // Stage 0: enumeration. Decides up front what needs work, so the
        // workers only ever see files that actually need processing.
        var enumerator = new FileEnumerator(_options.Scan);
        ScanTally tally = enumerator.Tally;

        Task enumerationTask = Task.Run(async () =>
        {
            try
            {
                foreach (ScannedFile file in enumerator.Enumerate(ct))
                {
                    Interlocked.Increment(ref _enumerated);

                    // ForceReanalysis bypasses the whole skip test, so every enumerated file is
                    // sent on for processing.
                    if (!_options.ForceReanalysis &&
                        known.TryGetValue(file.Path, out KnownFile? previous) &&
                        previous.SizeBytes == file.SizeBytes)
                    {
                        // Unchanged by both size and timestamp. File timestamps
                        // are coarse on Linux and SMB, so a size match alone
                        // would silently miss edits; a full content hash per
                        // run would thrash slow network disks.
                        bool unchanged = previous.MtimeTicks == file.ModifiedUtc.Ticks;

                        // Enough isn't always done. A run to a deeper stage, or
                        // one that now wants subject detection, cannot skip the
                        // files a shallow run left behind.
                        bool upToDate = unchanged
                                      && previous.Stage >= _options.TargetStage
                                      && (!_options.DetectSubjects || previous.VisionRead);

                        if (upToDate)
                        {
                            Interlocked.Increment(ref _skipped);
                            lock (unchangedLock)
                            {
                                unchangedIds.Add(previous.Id);
                            }
                            continue;
                        }
                    }

                    // Waits while the channel is full. This is where a slow stage 1 throttles
                    // enumeration.
                    await scanned.Writer.WriteAsync(file, ct).ConfigureAwait(false);
                }
            }
            catch (ChannelClosedException)
            {
                // Stage 1 ended early because all its workers failed; their fault is the one reported.
            }
            finally
            {
                // Completing in finally lets stage-1 workers end their loops even when enumeration
                // throws or is cancelled.
                scanned.Writer.TryComplete();
            }
        }, CancellationToken.None);

        // Stage 1 workers: metadata + hashing.
        Task stage1 = RunWorkers(_options.Workers, async () =>
        {
            await foreach (ScannedFile file in scanned.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // A null result covers non-photos as well as hash failures, so _failed counts
                // both. The tally records the actual reason.
                MediaFile? result = ProcessMetadata(file, tally);
                if (result is null)
                {
                    Interlocked.Increment(ref _failed);
                    continue;
                }

                Interlocked.Increment(ref _metadataDone);
                Interlocked.Add(ref _bytesProcessed, file.SizeBytes);
                // Each result is written once after metadata and again after signatures. A failed
                // decode still leaves the metadata row.
                await toWriter.Writer.WriteAsync(result, ct).ConfigureAwait(false);

                // Formats Skia cannot decode stop here with the FormatUnsupported flag and never
                // reach the decoder.
                if (_options.TargetStage >= AnalysisStage.Signature &&
                    SystemCodecs.CanDecode(result.Format))
                {
                    await toStage2.Writer.WriteAsync(result, ct).ConfigureAwait(false);
                }
            }
        });

        // toStage2 has several writers, so it can be completed only after all of them are done,
        // also when one failed, so stage 2 ends. Completing scanned stops enumeration should no
        // stage-1 worker be left to read it.
        Task stage1Completion = Task.Run(async () =>
        {
            try
            {
                await stage1.ConfigureAwait(false);
            }
            finally
            {
                scanned.Writer.TryComplete();
                toStage2.Writer.TryComplete();
            }
        }, CancellationToken.None);

        // Vision is loaded here rather than in the constructor so a machine
        // without the models still gets the rest of the analysis.
        VisionAnalyzer? vision = CreateVision();

        try
        {
            // Stage 2 workers: signatures.
            Task stage2 = RunWorkers(_options.Workers, async () =>
            {
                // One decoder per worker, so its counters need no synchronisation until they are
                // summed.
                var decoder = new SkiaImageDecoder();
                await foreach (MediaFile file in toStage2.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                {
                    if (ProcessSignature(decoder, vision, file))
                    {
                        Interlocked.Increment(ref _signatureDone);
                    }
                    else
                    {
                        Interlocked.Increment(ref _failed);
                    }

                    // Failures are written too, so the DecodeFailed flag and the lowered stage are
                    // persisted.
                    await toWriter.Writer.WriteAsync(file, ct).ConfigureAwait(false);
                }

                lock (_decoderStatsLock)
                {
                    ThumbnailHits += decoder.ThumbnailHits;
                    ScaledDecodes += decoder.ScaledDecodes;
                }
            });

            // Awaited in pipeline order, so a fault surfaces from the earliest stage.
            try
            {
                await enumerationTask.ConfigureAwait(false);
                await stage1Completion.ConfigureAwait(false);
                await stage2.ConfigureAwait(false);
            }
            finally
            {
                // toWriter is completed even when a stage faults, so the writer can flush what it
                // holds and finish. The await then ensures every row is stored before anything
                // below reads the database.
                toWriter.Writer.TryComplete();
                try
                {
                    await writerTask.ConfigureAwait(false);
                }
                finally
                {
                    reporter.Dispose();
                }
            }

            // Checked only after the writer has drained. A cancelled run must not touch or sweep,
            // because files it never reached would look vanished.
            ct.ThrowIfCancellationRequested();

            // Only touch the entries this scan actually looked at. A full sweep
            // here would rewrite hundreds of thousands of rows on every run.
            media.TouchRun(unchangedIds, runId);

            // A removable disk or NAS that dropped out reads as “empty”. Sweeping
            // would then mark the whole tree as gone, so we only sweep a tree we
            // could fully reach.
            UnreachableRoots = enumerator.UnreachableRoots;
            // With no roots configured nothing was enumerated, so a sweep would treat every stored
            // file as gone.
            if (UnreachableRoots.Count == 0 && _options.Scan.Roots.Count > 0)
            {
                media.RemoveVanished(runId);
            }

            // After the sweep (media removed) the report reflects the final state.
            LastScan = tally.ToReport(_options.Scan.Roots, _options.Scan.MinFileSizeBytes, DateTime.UtcNow);
            ScanReportStore.Save(_db, LastScan);

            Report(progress, AnalysisPhase.Grouping, stopwatch.Elapsed);
            IReadOnlyList<MediaFile> all = media.LoadAll(AnalysisStage.Metadata);
            GroupingResult result = new GroupBuilder(_options.Grouping).Build(all);
            new GroupRepository(_db).Replace(result.Groups);
            // Grouping rows are replaced after the sweep and the checkpoint follows last, so it
            // covers the final state.
            _db.Checkpoint();

            Report(progress, AnalysisPhase.Completed, stopwatch.Elapsed);
            return result;
        }
        finally
        {
            vision?.Dispose();
        }
    }

    // ------------------------------------------------------------------ stages

    private MediaFile? ProcessMetadata(ScannedFile scanned, ScanTally tally)
    {
        MediaFormat format = FormatDetector.Detect(scanned.Path);

        if (!format.IsPhoto())
        {
            tally.Skip(
                format == MediaFormat.Video ? SkipReason.VideoContent : SkipReason.NotAnImage,
                scanned.Path);
            return null;
        }

        var file = new MediaFile
        {
            Path = scanned.Path,
            SizeBytes = scanned.SizeBytes,
            ModifiedUtc = scanned.ModifiedUtc,
            Format = format,
            Stage = AnalysisStage.Metadata
        };

        if (VolumeInfo.IsNetworkPath(scanned.Path))
        {
            file.Flags |= MediaFlags.OnNetworkVolume;
        }

        // Anything Skia cannot open — HEIC without the codec pack, RAW, the rest
        // of the long tail — is remembered rather than discovered again each
        // scan by spending time and I/O on a decode that is known to fail.
        if (!SystemCodecs.CanDecode(format))
        {
            file.Flags |= MediaFlags.FormatUnsupported;
        }

        if (format.IsRaw())
        {
            file.Flags |= MediaFlags.RawSidecar;
        }

        ExifData exif = ExifReader.Read(scanned.Path);
        file.Width = exif.Width;
        file.Height = exif.Height;
        file.TakenAt = exif.TakenAt;
        file.CameraMake = exif.CameraMake;
        file.CameraModel = exif.CameraModel;
        file.Orientation = ExtraFormats.RemainingOrientation(format, exif.Orientation);
        file.Shot = exif.Shot;
        // Set even when the file has no EXIF, so it records that the read was attempted, not that
        // values were found.
        file.ShotDataRead = true;

        if (!exif.HasExif)
        {
            file.Flags |= MediaFlags.NoExif;
        }

        // Containers with no reliable embedded dimensions (notably HEIC) can
        // still be measured quickly from the decoder bounds, without pixels.
        if (file.Width == 0 || file.Height == 0)
        {
            ImageDimensions? dims = new SkiaImageDecoder().ReadDimensions(scanned.Path);
            if (dims is not null)
            {
                file.Width = dims.Width;
                file.Height = dims.Height;
            }
        }

        // Detection is fed the EXIF dimensions, not the decoder fallback above, so a file without
        // EXIF is judged on zero width and height.
        if (ScreenshotDetector.IsScreenshot(
                file.FileName, format, exif.Width, exif.Height, exif.HasExif))
        {
            file.Flags |= MediaFlags.Screenshot;
        }

        // Not cancellable. Once a hash starts it finishes, and cancellation is observed at the
        // next channel read or write.
        byte[]? hash = ContentHasher.Compute(scanned.Path, CancellationToken.None);
        if (hash is null)
        {
            tally.Skip(SkipReason.HashFailed, scanned.Path);
            return null;
        }

        file.Sha256 = hash;
        return file;
    }

    /// <summary>
    /// Loads the vision models on their own terms: only when asked for, and never
    /// in order to fail. A machine without the runtime simply gets a run that
    /// says nothing about faces, rather than one that does not finish.
    /// </summary>
    private VisionAnalyzer? CreateVision()
    {
        if (!_options.DetectSubjects)
        {
            return null;
        }

        var vision = VisionAnalyzer.TryCreate(
            _options.Models,
            inferencePasses: 1,
            eyesClosedAbove: _options.EyesClosedAbove,
            ignoreCoveredEyes: _options.IgnoreCoveredEyes);

        if (vision is null)
        {
            // Remembered so the UI can say something useful rather than leaving
            // the person to wonder whether detection simply found nothing.
            string? missing = _options.Models.MissingFile;
            // Naming the missing file is preferred; the generic message covers any other load
            // failure.
            VisionUnavailable = missing is not null
                ? "Modelldatei fehlt: " + missing
                : "Die Modelle liessen sich nicht laden.";
        }

        return vision;
    }

    private bool ProcessSignature(SkiaImageDecoder decoder, VisionAnalyzer? vision, MediaFile file)
    {
        // The colour copy is requested only when vision will run. minShortEdge keeps the working
        // image at least 320 pixels on its edge.
        GrayImage? image = decoder.DecodeGray(
            file.Path,
            _options.WorkingEdge,
            minShortEdge: QualityMetrics.MinShortEdgeForSharpness,
            orientation: file.Orientation,
            allowEmbeddedThumbnail: _options.UseEmbeddedThumbnails,
            withColor: vision is not null);

        if (image is null)
        {
            file.Flags |= MediaFlags.DecodeFailed;
            // Dropping back to Metadata keeps the file below a Signature target, so the next run
            // retries it instead of skipping it.
            file.Stage = AnalysisStage.Metadata;
            return false;
        }

        if (image.FromEmbeddedThumbnail)
        {
            file.Flags |= MediaFlags.HasEmbeddedThumbnail;
        }

        // Dimensions may still be unknown (e.g. file without EXIF on an
        // odd RAW); the decoded image is the authoritative fallback.
        if (file.Width == 0 || file.Height == 0)
        {
            file.Width = image.Width;
            file.Height = image.Height;
        }

        file.PHash = PerceptualHash.Compute(image);
        file.BlurScore = QualityMetrics.LaplacianVariance(image);

        ExposureAssessment exposure = QualityMetrics.Exposure(image);
        file.ExposureScore = exposure.Score;
        if (exposure.IsUnderexposed)
        {
            file.Flags |= MediaFlags.Underexposed;
        }
        if (exposure.IsOverexposed)
        {
            file.Flags |= MediaFlags.Overexposed;
        }

        // IsBlurry and Score read the file itself, so they must run after BlurScore, the exposure
        // flags and the vision results are set.
        if (QualityScorer.IsBlurry(file))
        {
            file.Flags |= MediaFlags.Blurry;
        }

        if (vision is not null)
        {
            ApplyVision(vision, file, image);
        }

        file.QualityScore = QualityScorer.Score(file);
        file.Stage = AnalysisStage.Signature;
        return true;
    }

    /// <summary>
    /// Folds the vision result into the media file.
    /// </summary>
    private void ApplyVision(VisionAnalyzer vision, MediaFile file, GrayImage image)
    {
        // Offered minus examined counts images where the detector returned nothing or threw.
        Interlocked.Increment(ref _visionOffered);
        VisionResult result;
        try
        {
            if (vision.Analyze(image) is not { } value)
            {
                return;
            }

            result = value;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // An image the detector cannot make sense of is left alone, not
            // failed — the rest of its signature is still good.
            return;
        }

        // A prior detection may have set the face and eyes-closed bits; clear
        // those two before re-applying the result so a detection that no longer
        // finds them does not leave a stale answer behind.
        // Every other bit is deliberately untouched here.
        file.Flags &= ~(MediaFlags.HasFaces | MediaFlags.EyesClosed);

        file.Faces = result.Faces;
        file.EyesClosed = result.EyesClosed;
        // EyeScore stays null when there are no faces, so "no face" is not confused with a score
        // of zero.
        file.EyeScore = result.Faces > 0 ? result.MaxEyeScore : null;
        file.Subjects = result.Subjects;

        if (result.Faces > 0)
        {
            file.Flags |= MediaFlags.HasFaces;
        }

        if (result.EyesClosed > 0)
        {
            file.Flags |= MediaFlags.EyesClosed;
        }

        Interlocked.Increment(ref _visionExamined);
    }

    // -------------------------------------------------------------- write loop

    private async Task WriteLoopAsync(
        ChannelReader<MediaFile> reader,
        MediaRepository media,
        long runId,
        CancellationToken ct)
    {
        var batch = new List<MediaFile>(_options.WriteBatchSize);
        var lastFlush = Stopwatch.StartNew();

        try
        {
            // Reads with CancellationToken.None so everything already queued is stored even after
            // cancellation. The loop ends only when the channel is completed.
            await foreach (MediaFile file in reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
            {
                batch.Add(file);

                // The interval is checked only when an item arrives. An idle stream holds a
                // partial batch until the next item or completion.
                if (batch.Count >= _options.WriteBatchSize ||
                    lastFlush.Elapsed >= _options.WriteFlushInterval)
                {
                    Flush(media, batch, runId);
                    batch.Clear();
                    lastFlush.Restart();
                }
            }
        }
        finally
        {
            // The remainder is flushed even if reading throws, so written rows are not lost.
            if (batch.Count > 0)
            {
                Flush(media, batch, runId);
            }
        }
    }

    private static void Flush(MediaRepository media, List<MediaFile> batch, long runId)
    {
        // Upsert comes first because the subject rows are keyed by f.Id, which is read after it.
        media.UpsertBatch(batch, runId);

        var subjects = batch
            .Where(f => f.Subjects is not null)
            .Select(f => (f.Id, f.Subjects!))
            .ToList();
        if (subjects.Count > 0)
        {
            media.SaveSubjects(subjects);
        }

        // The working subject list is a large transient graph. Releasing it
        // with the media file keeps peak memory bounded across a long run.
        foreach (MediaFile file in batch)
        {
            file.Subjects = null;
        }
    }

    // ---------------------------------------------------------------- helpers

    private static Task RunWorkers(int count, Func<Task> body)
    {
        // A fault in any worker faults the combined task; the other workers keep running until
        // their channel ends.
        return Task.WhenAll(Enumerable.Range(0, count).Select(_ => Task.Run(body)));
    }

    private IDisposable StartReporter(
        IProgress<AnalysisProgress>? progress,
        Stopwatch stopwatch,
        CancellationToken ct)
    {
        if (progress is null)
        {
            // A timer that never fires, so the caller can always dispose the result without a null
            // check.
            return new Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
        }

        return new Timer(_ =>
        {
            Report(progress, CurrentPhase(), stopwatch.Elapsed);
        }, null, TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(200));
    }

    private AnalysisPhase CurrentPhase()
    {
        // The phase reads as Enumerating until the first metadata result lands.
        if (Volatile.Read(ref _metadataDone) == 0)
        {
            return AnalysisPhase.Enumerating;
        }
        return _options.TargetStage >= AnalysisStage.Signature
            ? AnalysisPhase.Signatures
            : AnalysisPhase.Metadata;
    }

    private void Report(IProgress<AnalysisProgress>? progress, AnalysisPhase phase, TimeSpan elapsed)
    {
        progress?.Report(new AnalysisProgress(
            phase,
            Volatile.Read(ref _enumerated),
            Volatile.Read(ref _metadataDone),
            Volatile.Read(ref _signatureDone),
            Volatile.Read(ref _skipped),
            Volatile.Read(ref _failed),
            Interlocked.Read(ref _bytesProcessed),
            elapsed));
    }
}
