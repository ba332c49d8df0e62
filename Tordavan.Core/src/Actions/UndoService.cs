/*
 * Reverses logged file actions by moving each file from its recorded target back to its original
 * path. It then marks the log entry Undone, drops quarantine entries for quarantined files and,
 * for relocations, writes the old path back to the media table. UndoSession walks one session's
 * records, UndoAll runs it over every session with completed actions, and UndoFile reverses one
 * file's latest done action and then its side files. Records without a target count as manual,
 * exports are skipped, and I/O or access errors count as failures without stopping the loop.
 */
using Tordavan.Core.Localization;
using Tordavan.Core.Model;
using Tordavan.Core.Platform;
using Tordavan.Core.Storage;

namespace Tordavan.Core.Actions;

/// <summary>
/// Macht protokollierte Aktionen rückgängig: verschiebt Dateien an ihren
/// ursprünglichen Ort zurück und vermerkt das im Aktionsprotokoll.
/// </summary>
public sealed class UndoService
{
    /// <summary>
    /// Caps the combined message list in UndoAll at 200; a single session's list is not capped.
    /// </summary>
    const int MessageCap = 200;

    readonly ActionLogRepository _log;
    readonly QuarantineStore _quarantine;
    readonly MediaRepository _media;

    /// <summary>
    /// Both repositories share the one database handle; the caller supplies the quarantine store.
    /// </summary>
    public UndoService(TordavanDatabase db, QuarantineStore quarantine)
    {
        _log = new ActionLogRepository(db);
        _quarantine = quarantine;
        _media = new MediaRepository(db);
    }

    public IReadOnlyList<SessionSummary> Sessions() => _log.Sessions();

    public UndoOutcome UndoSession(string sessionId, CancellationToken ct = default)
    {
        var restored = 0;
        var failed = 0;
        var manual = 0;
        var messages = new List<string>();
        var quarantined = new List<string>();

        foreach (var record in _log.BySession(sessionId))
        {
            // Cancellation is checked before each record, so a move already begun finishes and is
            // logged first.
            if (ct.IsCancellationRequested)
            {
                // The entries of files already moved back go before the undo stops.
                if (quarantined.Count > 0) _quarantine.Remove(quarantined);
                ct.ThrowIfCancellationRequested();
            }
            // Skipping records that are not Done makes a repeated undo of the same session leave
            // Undone and Failed entries alone.
            if (record.Status != ActionStatus.Done || record.Kind == ActionKind.Export)
            {
                continue;
            }

            // Without a target there is nothing to move back, so the record is reported as manual
            // and stays Done.
            if (record.TargetPath is null)
            {
                manual++;
                messages.Add(string.Format(Strings.UndoManualLine, Path.GetFileName(record.OriginalPath), record.OriginalPath));
                continue;
            }

            try
            {
                // The move runs before the status update: a failed move throws first, so the
                // record stays Done and a later undo tries it again.
                RestoreOne(record);
                _log.UpdateStatus(record.Id, ActionStatus.Undone, null, null);
                if (record.Kind == ActionKind.Quarantine)
                {
                    // Quarantine paths are collected and removed in one batch after the loop.
                    quarantined.Add(record.TargetPath);
                }
                RestorePath(record);
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                messages.Add(string.Format(Strings.UndoErrorLine, Path.GetFileName(record.OriginalPath), ex.Message));
            }
        }

        if (quarantined.Count > 0)
        {
            _quarantine.Remove(quarantined);
        }

        return new UndoOutcome(restored, failed, manual, messages);
    }

    public UndoOutcome UndoAll(CancellationToken ct = default)
    {
        var restored = 0;
        var failed = 0;
        var manual = 0;
        var messages = new List<string>();

        foreach (var session in _log.Sessions())
        {
            // UndoAll checks cancellation once per session, and UndoSession checks again per
            // record.
            ct.ThrowIfCancellationRequested();
            if (session.Completed == 0)
            {
                continue;
            }

            var outcome = UndoSession(session.SessionId, ct);
            restored += outcome.Restored;
            failed += outcome.Failed;
            manual += outcome.ManualRequired;
            foreach (var message in outcome.Messages)
            {
                // Counts keep summing after the cap; only the message list is truncated.
                if (messages.Count >= MessageCap)
                {
                    break;
                }
                messages.Add(message);
            }
        }

        return new UndoOutcome(restored, failed, manual, messages);
    }

    public UndoOutcome UndoFile(long fileId)
    {
        // Only the latest Done record of the file is considered, so earlier actions need further
        // calls.
        var record = _log.LatestDoneForFile(fileId);
        if (record is null)
        {
            return new UndoOutcome(0, 0, 0, [Strings.UndoNoAction]);
        }

        if (record.Kind == ActionKind.Export)
        {
            return new UndoOutcome(0, 0, 0, [Strings.UndoNothingTaken]);
        }

        if (record.TargetPath is null)
        {
            return new UndoOutcome(0, 0, 1, [string.Format(Strings.UndoManual, record.OriginalPath)]);
        }

        try
        {
            RestoreOne(record);
            _log.UpdateStatus(record.Id, ActionStatus.Undone, null, null);
            if (record.Kind == ActionKind.Quarantine)
            {
                _quarantine.Remove([record.TargetPath]);
            }
            RestorePath(record);
            // The count is the photo plus each side file brought back; a side file that fails adds
            // nothing to Failed.
            return new UndoOutcome(1 + RestoreSidecars(record), 0, 0, []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the photo itself fails, its side files are not attempted.
            return new UndoOutcome(0, 1, 0, [string.Format(Strings.UndoErrorLine, Path.GetFileName(record.OriginalPath), ex.Message)]);
        }
    }

    /// <summary>Brings back the side files that went with a photo in its session; returns how many.</summary>
    int RestoreSidecars(ActionRecord photo)
    {
        var directory = Path.GetDirectoryName(photo.OriginalPath);
        // Side-file names are derived from the photo's original name, for example "bild.jpg" gives
        // "bild.jpg.xmp", "bild.xmp" and the AAE forms.
        var names = Sidecars.CandidateNames(Path.GetFileName(photo.OriginalPath)).ToHashSet(PathComparers.Identity);
        var restored = 0;
        foreach (var side in _log.BySession(photo.SessionId))
        {
            // Only records with FileId 0 qualify, and only if they are Done, have a target, carry
            // a candidate name and sit in the photo's original directory.
            if (side.FileId != 0L || side.Status != ActionStatus.Done || side.TargetPath is null
                || !names.Contains(Path.GetFileName(side.OriginalPath))
                || !PathComparers.Identity.Equals(Path.GetDirectoryName(side.OriginalPath), directory))
            {
                continue;
            }
            try
            {
                RestoreOne(side);
                _log.UpdateStatus(side.Id, ActionStatus.Undone, null, null);
                if (side.Kind == ActionKind.Quarantine)
                {
                    _quarantine.Remove([side.TargetPath]);
                }
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The photo is back; a side file that cannot follow stays where it is.
            }
        }
        return restored;
    }

    /// <summary>Nach dem Zurückverschieben steht die Datei wieder unter ihrem alten Pfad in der Datenbank.</summary>
    void RestorePath(ActionRecord record)
    {
        // A record with FileId 0 has no media row, so nothing is updated.
        if (record.Kind != ActionKind.Relocate || record.FileId == 0L)
        {
            return;
        }
        _media.UpdatePath(record.FileId, record.OriginalPath);
    }

    static void RestoreOne(ActionRecord record)
    {
        if (record.TargetPath is null)
        {
            return;
        }

        // Both checks run before anything changes: a missing target throws FileNotFoundException,
        // an occupied original throws IOException, and callers catch both.
        if (!File.Exists(record.TargetPath))
        {
            throw new FileNotFoundException(string.Format(Strings.UndoFileMoved, record.TargetPath));
        }

        if (File.Exists(record.OriginalPath))
        {
            throw new IOException(string.Format(Strings.UndoTargetExists, record.OriginalPath));
        }

        var directory = Path.GetDirectoryName(record.OriginalPath);
        if (!string.IsNullOrEmpty(directory))
        {
            // Recreates the original folder if it no longer exists; CreateDirectory does nothing
            // when it is present.
            Directory.CreateDirectory(directory);
        }

        // Passing false refuses to overwrite if the original path gets filled between the check
        // and the move.
        File.Move(record.TargetPath, record.OriginalPath, false);
        if (record.Kind == ActionKind.Trash && OperatingSystem.IsLinux())
        {
            // The trash keeps a .trashinfo beside each file; it goes once the file is back.
            FreedesktopTrash.ForgetInfo(record.TargetPath);
        }
    }
}
