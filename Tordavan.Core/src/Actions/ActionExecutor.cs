using System.Globalization;
using Tordavan.Core.Abstractions;
using Tordavan.Core.Model;
using Tordavan.Core.Storage;

namespace Tordavan.Core.Actions;

/// <summary>
/// Führt eine bestätigte, erledigungsbedürftige Auswahl aus.
///
/// Zwei Wege: Löschen ist per OS-Papierkorb umkehrbar; die Quarantäne verschiebt die Datei
/// in einen eigenen Ordner und führt ein Manifest darüber.
///
/// Jede geänderte Datei geht zuerst in den Aktionslog. Eine Aktion, die ihn zuerst
/// schreibt und dann ausführt, lässt sich nach einem Absturz feststellen.
///
/// Je Datei ein eigener Durchgang: ein Fehler bei einer Datei bricht nicht den ganzen Satz ab.
/// Der Nutzer sieht, was übrig blieb, und kann es erneut versuchen.
/// </summary>
public sealed class ActionExecutor
{
    /// <summary>
    /// The repository is built from the database here, so the executor owns its own log access and
    /// shares only the trash and quarantine services.
    /// </summary>
    private readonly ActionLogRepository _log;
    private readonly ITrashService _trash;
    private readonly QuarantineStore _quarantine;

    public ActionExecutor(TordavanDatabase db, ITrashService trash, QuarantineStore quarantine)
    {
        _log = new ActionLogRepository(db);
        _trash = trash;
        _quarantine = quarantine;
    }

    /// <summary>
    /// Eine Sitzung fasst die Log-Einträge einer Ausführung zusammen.
    /// </summary>
    public static string NewSessionId()
        => DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-"
         + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Führt die Aktion aus.
    ///
    /// Der Reihe nach, je Datei, mit Eintrag vor jeder Ausführung: ein Vorgang der
    /// steckenbleibt, zeigt seinen Stand statt einen Zustand vorzutäuschen.
    /// </summary>
    public ActionOutcome Execute(
        string sessionId,
        IReadOnlyList<MediaFile> approved,
        ActionKind kind,
        IProgress<ActionTick>? progress = null,
        CancellationToken ct = default)
    {
        var done = 0;
        var failed = 0;
        long space = 0;

        // Wortlaut je Fehlschlag, in die Liste, die der Nutzer am Ende sieht.
        var failures = new List<string>();

        var entries = new List<QuarantineEntry>();
        // Side files (XMP, AAE) go with their photo; each is logged like it, so undo brings it back.
        var (sidecars, _) = Sidecars.Claim(approved);

        // The manifest is written in finally, so files moved before a cancellation or an uncaught
        // exception are still recorded in the quarantine manifest.
        try
        {
            for (var i = 0; i < approved.Count; i++)
            {
                // Cancellation is only checked between files, so a move already under way finishes
                // and gets its Done or Failed status first.
                ct.ThrowIfCancellationRequested();
                var file = approved[i];
                progress?.Report(new ActionTick(i, approved.Count, file.Path));

                // ERST in den Log. Ein Eintrag, der in Pending stehen bleibt, zeigt eine
                // unterbrochene Aktion an.
                var entry = new ActionRecord
                {
                    SessionId = sessionId,
                    FileId = file.Id,
                    OriginalPath = file.Path,
                    Kind = kind,
                    SizeBytes = file.SizeBytes,
                    Status = ActionStatus.Pending,
                };
                // Appending before the move means a crash between the two leaves a Pending row
                // that names the file, its session and its kind, so the interrupted step can be
                // found afterwards.
                _log.Append(entry);

                try
                {
                    var target = kind switch
                    {
                        ActionKind.Trash      => _trash.MoveToTrash(file.Path),
                        ActionKind.Quarantine => MoveToQuarantine(file, sessionId, entries),
                        _                     => throw new ArgumentOutOfRangeException(nameof(kind)),
                    };

                    entry.TargetPath = target;
                    entry.Status = ActionStatus.Done;
                    _log.UpdateStatus(entry.Id, ActionStatus.Done, target);

                    done++;
                    // Space counts only files that actually moved, e.g. two done files of 3 MB and
                    // 5 MB give 8 MB even if a third failed.
                    space += file.SizeBytes;

                    foreach (var side in sidecars.GetValueOrDefault(file.Id) ?? [])
                    {
                        MoveSidecar(side, sessionId, kind, entries, failures);
                    }
                }
                catch (Exception ex) when (ex is TrashUnavailableException
                                              or IOException
                                              or UnauthorizedAccessException)
                {
                    failed++;
                    failures.Add(file.FileName + ": " + ex.Message);
                    _log.UpdateStatus(entry.Id, ActionStatus.Failed, null, ex.Message);
                }
            }
        }
        finally
        {
            // Die Quarantäne bekommt ihr Manifest erst, wenn die Schleife steht: die Zeilen müssen
            // zu Dateien gehören, die tatsächlich den Platz gewechselt haben, nicht zu denen, die
            // versucht wurden.
            if (entries.Count > 0)
            {
                _quarantine.Append(entries);
            }
        }

        // The closing tick reports index equal to count with an empty path, which lets a listener
        // tell completion from a file in progress.
        progress?.Report(new ActionTick(approved.Count, approved.Count, string.Empty));

        return new ActionOutcome(sessionId, kind, done, failed, space, failures);
    }

    private void MoveSidecar(string path, string sessionId, ActionKind kind, List<QuarantineEntry> entries, List<string> failures)
    {
        // FileId 0: a side file has no row of its own in the library.
        var info = new FileInfo(path);
        var side = new MediaFile { Path = path, SizeBytes = info.Exists ? info.Length : 0 };
        var entry = new ActionRecord
        {
            SessionId = sessionId,
            OriginalPath = path,
            Kind = kind,
            SizeBytes = side.SizeBytes,
            Status = ActionStatus.Pending,
        };
        _log.Append(entry);
        try
        {
            var target = kind == ActionKind.Trash ? _trash.MoveToTrash(path) : MoveToQuarantine(side, sessionId, entries);
            _log.UpdateStatus(entry.Id, ActionStatus.Done, target);
        }
        catch (Exception ex) when (ex is TrashUnavailableException or IOException or UnauthorizedAccessException)
        {
            failures.Add(side.FileName + ": " + ex.Message);
            _log.UpdateStatus(entry.Id, ActionStatus.Failed, null, ex.Message);
        }
    }

    private string MoveToQuarantine(MediaFile file, string sessionId, List<QuarantineEntry> manifestEntries)
    {
        // The quarantine path is derived from the original path, so two runs over the same file
        // map to the same target and the second move fails instead of overwriting.
        var target = _quarantine.MapPath(file.Path);

        // File.Move legt das Zielverzeichnis nicht an, also entsteht es für jede Datei einzeln.
        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The manifest line is added only after the move returns, so a failed move never appears
        // in the manifest.
        MoveAcrossVolumes(file.Path, target);

        manifestEntries.Add(new QuarantineEntry
        {
            OriginalPath = file.Path,
            QuarantinePath = target,
            SizeBytes = file.SizeBytes,
            Sha256 = QuarantineStore.HashToHex(file.Sha256),
            SessionId = sessionId,
            MovedUtc = DateTime.UtcNow,
        });

        return target;
    }

    /// <summary>
    /// Verschiebt eine Datei. Scheitert File.Move, etwa weil Quelle und Ziel auf verschiedenen
    /// Laufwerken liegen, wird stattdessen kopiert und die Quelle gelöscht.
    /// </summary>
    internal static void MoveAcrossVolumes(string source, string target)
    {
        try
        {
            // overwrite: false — eine vorhandene Datei am Ziel bleibt stehen.
            File.Move(source, target, overwrite: false);
        }
        catch (IOException) when (File.Exists(target))
        {
            // Das Ziel existiert schon: nicht überschreiben, den Fehler weitergeben.
            throw;
        }
        catch (IOException)
        {
            // The copy also refuses to overwrite, so a target that appears between the move and
            // the copy surfaces as an error.
            File.Copy(source, target, overwrite: false);

            try
            {
                File.Delete(source);
            }
            catch
            {
                // Die Quelle ließ sich nicht löschen: die Kopie am Ziel wieder entfernen,
                // damit die Datei nur an ihrem Platz bleibt.
                File.Delete(target);
                // Rethrowing hands the original delete failure to the caller, which records it as
                // this file's failure.
                throw;
            }
        }
    }
}
