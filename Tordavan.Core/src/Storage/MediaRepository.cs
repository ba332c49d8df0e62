using Microsoft.Data.Sqlite;
using Tordavan.Core.Model;
using Tordavan.Core.Vision;

namespace Tordavan.Core.Storage;

/// <summary>
/// The library's files (<c>media_file</c>) and what was found in them (<c>detected_subject</c>).
/// </summary>
public sealed class MediaRepository
{
    private const string Columns =
        "id, path, size_bytes, mtime_ticks, format, stage, flags, width, height, taken_at, camera_make, camera_model, " +
        "orientation, aperture, exposure_seconds, iso, focal_length, focal_length35, shot_data_read, sha256, phash, " +
        "blur_score, exposure_score, quality_score, faces, eyes_closed, eye_score, is_favorite, keeper_chosen_utc";

    private readonly TordavanDatabase _db;

    public MediaRepository(TordavanDatabase db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>The number the next scan marks the files it sees with.</summary>
    public long NextRunId()
        => Scalar("SELECT COALESCE(MAX(run_id), 0) + 1 FROM media_file;");

    /// <summary>What is stored of each path, for the scan's skip decision.</summary>
    public IReadOnlyDictionary<string, KnownFile> LoadIndex()
    {
        var index = new Dictionary<string, KnownFile>(PathComparers.Identity);
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT id, path, size_bytes, mtime_ticks, stage, faces IS NOT NULL FROM media_file;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            index[r.GetString(1)] = new KnownFile(r.GetInt64(0), r.GetInt64(2), r.GetInt64(3), (AnalysisStage)r.GetInt32(4), r.GetBoolean(5));
        return index;
    }

    /// <summary>
    /// Inserts or updates the files by path and sets each one's <see cref="MediaFile.Id"/>. An update
    /// keeps the person's own marks: the favourite flag and the keeper choice.
    /// </summary>
    public void UpsertBatch(IReadOnlyList<MediaFile> files, long runId)
    {
        ArgumentNullException.ThrowIfNull(files);
        using var tx = _db.Connection.BeginTransaction();
        using var cmd = _db.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO media_file(path, size_bytes, mtime_ticks, format, stage, flags, width, height, taken_at,
                camera_make, camera_model, orientation, aperture, exposure_seconds, iso, focal_length, focal_length35,
                shot_data_read, sha256, phash, blur_score, exposure_score, quality_score, faces, eyes_closed, eye_score,
                is_favorite, keeper_chosen_utc, run_id)
            VALUES($path, $size, $mtime, $format, $stage, $flags, $width, $height, $taken, $make, $model, $orientation,
                $aperture, $exposure, $iso, $focal, $focal35, $shotRead, $sha, $phash, $blur, $exposureScore, $quality,
                $faces, $closed, $eyeScore, $favorite, $keeper, $run)
            ON CONFLICT(path) DO UPDATE SET
                size_bytes = excluded.size_bytes, mtime_ticks = excluded.mtime_ticks, format = excluded.format,
                stage = excluded.stage, flags = excluded.flags, width = excluded.width, height = excluded.height,
                taken_at = excluded.taken_at, camera_make = excluded.camera_make, camera_model = excluded.camera_model,
                orientation = excluded.orientation, aperture = excluded.aperture,
                exposure_seconds = excluded.exposure_seconds, iso = excluded.iso, focal_length = excluded.focal_length,
                focal_length35 = excluded.focal_length35, shot_data_read = excluded.shot_data_read,
                sha256 = excluded.sha256, phash = excluded.phash, blur_score = excluded.blur_score,
                exposure_score = excluded.exposure_score, quality_score = excluded.quality_score,
                faces = excluded.faces, eyes_closed = excluded.eyes_closed, eye_score = excluded.eye_score,
                run_id = excluded.run_id
            RETURNING id;
            """;
        foreach (MediaFile f in files)
        {
            cmd.Parameters.Clear();
            var p = cmd.Parameters;
            p.AddWithValue("$path", f.Path);
            p.AddWithValue("$size", f.SizeBytes);
            p.AddWithValue("$mtime", f.ModifiedUtc.Ticks);
            p.AddWithValue("$format", (int)f.Format);
            p.AddWithValue("$stage", (int)f.Stage);
            p.AddWithValue("$flags", (int)f.Flags);
            p.AddWithValue("$width", f.Width);
            p.AddWithValue("$height", f.Height);
            p.AddWithValue("$taken", Db(f.TakenAt?.Ticks));
            p.AddWithValue("$make", Db(f.CameraMake));
            p.AddWithValue("$model", Db(f.CameraModel));
            p.AddWithValue("$orientation", f.Orientation);
            p.AddWithValue("$aperture", Db(f.Shot.Aperture));
            p.AddWithValue("$exposure", Db(f.Shot.ExposureSeconds));
            p.AddWithValue("$iso", Db(f.Shot.Iso));
            p.AddWithValue("$focal", Db(f.Shot.FocalLength));
            p.AddWithValue("$focal35", Db(f.Shot.FocalLength35));
            p.AddWithValue("$shotRead", f.ShotDataRead);
            p.AddWithValue("$sha", Db(f.Sha256));
            p.AddWithValue("$phash", Db(f.PHash is { } h ? unchecked((long)h) : null));
            p.AddWithValue("$blur", Db(f.BlurScore));
            p.AddWithValue("$exposureScore", Db(f.ExposureScore));
            p.AddWithValue("$quality", Db(f.QualityScore));
            p.AddWithValue("$faces", Db(f.Faces));
            p.AddWithValue("$closed", Db(f.EyesClosed));
            p.AddWithValue("$eyeScore", Db(f.EyeScore));
            p.AddWithValue("$favorite", f.IsFavorite);
            p.AddWithValue("$keeper", Db(f.KeeperChosenUtc?.Ticks));
            p.AddWithValue("$run", runId);
            f.Id = Convert.ToInt64(cmd.ExecuteScalar());
        }
        tx.Commit();
    }

    /// <summary>Replaces each file's stored subjects with the given ones.</summary>
    public void SaveSubjects(IReadOnlyList<(long Id, IReadOnlyList<DetectedSubject> Subjects)> subjects)
    {
        ArgumentNullException.ThrowIfNull(subjects);
        using var tx = _db.Connection.BeginTransaction();
        using var del = _db.Connection.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM detected_subject WHERE media_id = $id;";
        var delId = del.Parameters.Add("$id", SqliteType.Integer);
        using var ins = _db.Connection.CreateCommand();
        ins.Transaction = tx;
        ins.CommandText = """
            INSERT INTO detected_subject(media_id, label, score, x, y, width, height, eye_score, eyes_covered)
            VALUES($id, $label, $score, $x, $y, $w, $h, $eye, $covered);
            """;
        foreach (var (id, list) in subjects)
        {
            delId.Value = id;
            del.ExecuteNonQuery();
            foreach (DetectedSubject s in list)
            {
                ins.Parameters.Clear();
                ins.Parameters.AddWithValue("$id", id);
                ins.Parameters.AddWithValue("$label", s.Label);
                ins.Parameters.AddWithValue("$score", s.Score);
                ins.Parameters.AddWithValue("$x", s.X);
                ins.Parameters.AddWithValue("$y", s.Y);
                ins.Parameters.AddWithValue("$w", s.Width);
                ins.Parameters.AddWithValue("$h", s.Height);
                ins.Parameters.AddWithValue("$eye", Db(s.EyeScore));
                ins.Parameters.AddWithValue("$covered", s.EyesCovered);
                ins.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    public IReadOnlyList<DetectedSubject> LoadSubjects(long mediaId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT label, score, x, y, width, height, eye_score, eyes_covered FROM detected_subject WHERE media_id = $id ORDER BY rowid;";
        cmd.Parameters.AddWithValue("$id", mediaId);
        var list = new List<DetectedSubject>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new DetectedSubject(r.GetString(0), r.GetFloat(1), r.GetFloat(2), r.GetFloat(3), r.GetFloat(4), r.GetFloat(5),
                r.IsDBNull(6) ? null : r.GetFloat(6), r.GetBoolean(7)));
        return list;
    }

    /// <summary>Marks files the scan found unchanged as seen in this run.</summary>
    public void TouchRun(IReadOnlyCollection<long> ids, long runId)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0) return;
        using var tx = _db.Connection.BeginTransaction();
        using var cmd = _db.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE media_file SET run_id = $run WHERE id = $id;";
        cmd.Parameters.AddWithValue("$run", runId);
        var id = cmd.Parameters.Add("$id", SqliteType.Integer);
        foreach (long value in ids)
        {
            id.Value = value;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Deletes the files this run did not see.</summary>
    public void RemoveVanished(long runId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM media_file WHERE run_id <> $run;";
        cmd.Parameters.AddWithValue("$run", runId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Every file that reached at least <paramref name="minStage"/>.</summary>
    public IReadOnlyList<MediaFile> LoadAll(AnalysisStage minStage)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM media_file WHERE stage >= $stage ORDER BY id;";
        cmd.Parameters.AddWithValue("$stage", (int)minStage);
        var list = new List<MediaFile>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    /// <summary>How many files the library holds and their size.</summary>
    public MediaTotals Statistics()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM media_file;";
        using var r = cmd.ExecuteReader();
        r.Read();
        return new MediaTotals(r.GetInt32(0), r.GetInt64(1));
    }

    /// <summary>
    /// Judges the stored faces again against a new eyes-closed threshold, without a scan.
    /// Returns how many files changed.
    /// </summary>
    public int ReapplyEyeThreshold(float above, bool ignoreCovered)
    {
        var judged = new List<(long Id, int Closed, int Flags)>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT m.id, m.flags, m.eyes_closed,
                       (SELECT COUNT(*) FROM detected_subject s
                        WHERE s.media_id = m.id AND s.label = $face AND s.eye_score > $above
                          AND NOT ($ignore AND s.eyes_covered))
                FROM media_file m WHERE m.faces > 0;
                """;
            cmd.Parameters.AddWithValue("$face", DetectedSubject.FaceLabel);
            cmd.Parameters.AddWithValue("$above", above);
            cmd.Parameters.AddWithValue("$ignore", ignoreCovered);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int closed = r.GetInt32(3);
                var flags = (MediaFlags)r.GetInt32(1);
                var newFlags = closed > 0 ? flags | MediaFlags.EyesClosed : flags & ~MediaFlags.EyesClosed;
                int? before = r.IsDBNull(2) ? null : r.GetInt32(2);
                if (before != closed || newFlags != flags) judged.Add((r.GetInt64(0), closed, (int)newFlags));
            }
        }
        if (judged.Count == 0) return 0;
        using var tx = _db.Connection.BeginTransaction();
        using var update = _db.Connection.CreateCommand();
        update.Transaction = tx;
        update.CommandText = "UPDATE media_file SET eyes_closed = $closed, flags = $flags WHERE id = $id;";
        foreach (var (id, closed, flags) in judged)
        {
            update.Parameters.Clear();
            update.Parameters.AddWithValue("$closed", closed);
            update.Parameters.AddWithValue("$flags", flags);
            update.Parameters.AddWithValue("$id", id);
            update.ExecuteNonQuery();
        }
        tx.Commit();
        return judged.Count;
    }

    public void SetFavorites(IReadOnlyDictionary<long, bool> favorites)
    {
        ArgumentNullException.ThrowIfNull(favorites);
        using var tx = _db.Connection.BeginTransaction();
        using var cmd = _db.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE media_file SET is_favorite = $v WHERE id = $id;";
        foreach (var (id, value) in favorites)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$v", value);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Records that a person chose this file as its group's keeper.</summary>
    public void SetKeeperChoice(long fileId, DateTime chosenUtc)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE media_file SET keeper_chosen_utc = $t WHERE id = $id;";
        cmd.Parameters.AddWithValue("$t", chosenUtc.ToUniversalTime().Ticks);
        cmd.Parameters.AddWithValue("$id", fileId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Files per format, most first.</summary>
    public IReadOnlyList<FormatCount> FormatBreakdown()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT format, COUNT(*), COALESCE(SUM(size_bytes), 0) FROM media_file GROUP BY format ORDER BY COUNT(*) DESC, format;";
        var list = new List<FormatCount>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new FormatCount((MediaFormat)r.GetInt32(0), r.GetInt32(1), r.GetInt64(2)));
        return list;
    }

    /// <summary>Points a file's row at a new path (a move undone).</summary>
    public void UpdatePath(long fileId, string path)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE media_file SET path = $p WHERE id = $id;";
        cmd.Parameters.AddWithValue("$p", path);
        cmd.Parameters.AddWithValue("$id", fileId);
        cmd.ExecuteNonQuery();
    }

    private static MediaFile Read(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Path = r.GetString(1),
        SizeBytes = r.GetInt64(2),
        ModifiedUtc = new DateTime(r.GetInt64(3), DateTimeKind.Utc),
        Format = (MediaFormat)r.GetInt32(4),
        Stage = (AnalysisStage)r.GetInt32(5),
        Flags = (MediaFlags)r.GetInt32(6),
        Width = r.GetInt32(7),
        Height = r.GetInt32(8),
        TakenAt = r.IsDBNull(9) ? null : new DateTime(r.GetInt64(9)),
        CameraMake = r.IsDBNull(10) ? null : r.GetString(10),
        CameraModel = r.IsDBNull(11) ? null : r.GetString(11),
        Orientation = r.GetInt32(12),
        Shot = new ShotData(
            r.IsDBNull(13) ? null : r.GetDouble(13),
            r.IsDBNull(14) ? null : r.GetDouble(14),
            r.IsDBNull(15) ? null : r.GetInt32(15),
            r.IsDBNull(16) ? null : r.GetDouble(16),
            r.IsDBNull(17) ? null : r.GetDouble(17)),
        ShotDataRead = r.GetBoolean(18),
        Sha256 = r.IsDBNull(19) ? null : (byte[])r.GetValue(19),
        PHash = r.IsDBNull(20) ? null : unchecked((ulong)r.GetInt64(20)),
        BlurScore = r.IsDBNull(21) ? null : r.GetDouble(21),
        ExposureScore = r.IsDBNull(22) ? null : r.GetDouble(22),
        QualityScore = r.IsDBNull(23) ? null : r.GetDouble(23),
        Faces = r.IsDBNull(24) ? null : r.GetInt32(24),
        EyesClosed = r.IsDBNull(25) ? null : r.GetInt32(25),
        EyeScore = r.IsDBNull(26) ? null : r.GetFloat(26),
        IsFavorite = r.GetBoolean(27),
        KeeperChosenUtc = r.IsDBNull(28) ? null : new DateTime(r.GetInt64(28), DateTimeKind.Utc),
    };

    private long Scalar(string sql)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static object Db(object? value) => value ?? DBNull.Value;
}

/// <summary>How many files the library holds, and their size.</summary>
public sealed record MediaTotals(int Files, long Bytes);
