using Tordavan.Core.Storage;

namespace Tordavan.Core.Metadata;

/// <summary>
/// Reads date, camera and shot values into the rows of files stored before those columns were
/// filled (<c>shot_data_read = 0</c>), on a second connection to the library file.
/// </summary>
public static class ShotDataBackfill
{
    private const int BatchSize = 200;

    /// <summary>Returns how many files it filled. A file that is not there now is left for a later run.</summary>
    public static int Run(string dbPath, IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        using var db = TordavanDatabase.Open(dbPath);
        var pending = new List<(long Id, string Path)>();
        using (var select = db.Connection.CreateCommand())
        {
            select.CommandText = "SELECT id, path FROM media_file WHERE shot_data_read = 0;";
            using var r = select.ExecuteReader();
            while (r.Read()) pending.Add((r.GetInt64(0), r.GetString(1)));
        }

        int done = 0, filled = 0;
        progress?.Report((0, pending.Count));
        foreach (var batch in pending.Chunk(BatchSize))
        {
            ct.ThrowIfCancellationRequested();
            using var tx = db.Connection.BeginTransaction();
            using var update = db.Connection.CreateCommand();
            update.Transaction = tx;
            update.CommandText = """
                UPDATE media_file SET taken_at = $taken, camera_make = $make, camera_model = $model,
                    aperture = $aperture, exposure_seconds = $exposure, iso = $iso, focal_length = $focal,
                    focal_length35 = $focal35, shot_data_read = 1
                WHERE id = $id;
                """;
            foreach (var (id, path) in batch)
            {
                if (!File.Exists(path)) continue;
                var exif = ExifReader.Read(path);
                update.Parameters.Clear();
                update.Parameters.AddWithValue("$taken", (object?)exif.TakenAt?.Ticks ?? DBNull.Value);
                update.Parameters.AddWithValue("$make", (object?)exif.CameraMake ?? DBNull.Value);
                update.Parameters.AddWithValue("$model", (object?)exif.CameraModel ?? DBNull.Value);
                update.Parameters.AddWithValue("$aperture", (object?)exif.Shot.Aperture ?? DBNull.Value);
                update.Parameters.AddWithValue("$exposure", (object?)exif.Shot.ExposureSeconds ?? DBNull.Value);
                update.Parameters.AddWithValue("$iso", (object?)exif.Shot.Iso ?? DBNull.Value);
                update.Parameters.AddWithValue("$focal", (object?)exif.Shot.FocalLength ?? DBNull.Value);
                update.Parameters.AddWithValue("$focal35", (object?)exif.Shot.FocalLength35 ?? DBNull.Value);
                update.Parameters.AddWithValue("$id", id);
                filled += update.ExecuteNonQuery();
            }
            tx.Commit();
            done += batch.Length;
            progress?.Report((done, pending.Count));
        }
        return filled;
    }
}
