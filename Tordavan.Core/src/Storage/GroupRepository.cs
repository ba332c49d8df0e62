using Microsoft.Data.Sqlite;
using Tordavan.Core.Model;

namespace Tordavan.Core.Storage;

/// <summary>
/// The duplicate groups of the last analysis (<c>candidate_group</c>, <c>group_member</c>).
/// </summary>
public sealed class GroupRepository
{
    private readonly TordavanDatabase _db;

    public GroupRepository(TordavanDatabase db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>Replaces all stored groups with these and sets each one's <see cref="CandidateGroup.Id"/>.</summary>
    public void Replace(IReadOnlyList<CandidateGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        using var tx = _db.Connection.BeginTransaction();
        _db.Execute("DELETE FROM group_member; DELETE FROM candidate_group;", tx);
        using var group = _db.Connection.CreateCommand();
        group.Transaction = tx;
        group.CommandText = """
            INSERT INTO candidate_group(kind, keeper_id, reason, visual_distance)
            VALUES($kind, $keeper, $reason, $distance) RETURNING id;
            """;
        using var member = _db.Connection.CreateCommand();
        member.Transaction = tx;
        member.CommandText = "INSERT OR IGNORE INTO group_member(group_id, media_id, partner_id) VALUES($g, $m, $p);";
        var g = member.Parameters.Add("$g", SqliteType.Integer);
        var m = member.Parameters.Add("$m", SqliteType.Integer);
        var p = member.Parameters.Add("$p", SqliteType.Integer);
        foreach (CandidateGroup candidate in groups)
        {
            group.Parameters.Clear();
            group.Parameters.AddWithValue("$kind", (int)candidate.Kind);
            group.Parameters.AddWithValue("$keeper", candidate.KeeperId);
            group.Parameters.AddWithValue("$reason", (object?)candidate.Reason ?? DBNull.Value);
            group.Parameters.AddWithValue("$distance", candidate.VisualDistance);
            candidate.Id = Convert.ToInt64(group.ExecuteScalar());
            g.Value = candidate.Id;
            foreach (MediaFile file in candidate.Members)
            {
                m.Value = file.Id;
                p.Value = candidate.PartnerOf(file.Id);
                member.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// The stored groups with their members taken from <paramref name="files"/>. A group that no
    /// longer holds its keeper and one other file is left out.
    /// </summary>
    public IReadOnlyList<CandidateGroup> LoadAll(IReadOnlyDictionary<long, MediaFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var rows = new List<(long Id, GroupKind Kind, long Keeper, string? Reason, int Distance)>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id, kind, keeper_id, reason, visual_distance FROM candidate_group ORDER BY id;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add((r.GetInt64(0), (GroupKind)r.GetInt32(1), r.GetInt64(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetInt32(4)));
        }

        var members = new Dictionary<long, List<(long Media, long Partner)>>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT group_id, media_id, partner_id FROM group_member ORDER BY group_id, rowid;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!members.TryGetValue(r.GetInt64(0), out var list)) members[r.GetInt64(0)] = list = [];
                list.Add((r.GetInt64(1), r.GetInt64(2)));
            }
        }

        var groups = new List<CandidateGroup>();
        foreach (var row in rows)
        {
            if (!members.TryGetValue(row.Id, out var list)) continue;
            var present = list.Where(x => files.ContainsKey(x.Media)).ToList();
            if (present.Count < 2 || !present.Any(x => x.Media == row.Keeper)) continue;
            var sidecars = present
                .Where(x => x.Partner != 0 && files.ContainsKey(x.Partner))
                .ToDictionary(x => x.Media, x => x.Partner);
            groups.Add(new CandidateGroup
            {
                Id = row.Id,
                Kind = row.Kind,
                Members = present.Select(x => files[x.Media]).ToList(),
                KeeperId = row.Keeper,
                Reason = row.Reason,
                VisualDistance = row.Distance,
                Sidecars = sidecars,
            });
        }
        return groups;
    }
}
