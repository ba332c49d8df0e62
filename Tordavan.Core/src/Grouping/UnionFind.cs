namespace Tordavan.Core.Grouping;

/// <summary>
/// Fasst Mitglieder zu Gruppen zusammen, sobald mindestens zwei passen.
/// </summary>
/// <remarks>
/// Einzelmitglieder ergeben keine Gruppe: Es gibt nichts auszusortieren.
/// </remarks>
public sealed class UnionFind
{
    private readonly int[] _parent;
    private readonly byte[] _rank;

    /// <summary>
    /// Initialisiert eine Menge aus <paramref name="count"/> Einzelmengen.
    /// </summary>
    public UnionFind(int count)
    {
        _parent = new int[count];
        _rank = new byte[count];
        for (int i = 0; i < count; i++)
        {
            _parent[i] = i;
        }
    }

    /// <summary>
    /// Liefert den Vertreter der Menge, die <paramref name="x"/> enthaelt.
    /// </summary>
    public int Find(int x)
    {
        // Path halving: each visited node is pointed at its grandparent, shortening later lookups
        // without recursion.
        while (_parent[x] != x)
        {
            _parent[x] = _parent[_parent[x]];
            x = _parent[x];
        }
        return x;
    }

    /// <summary>
    /// Vereinigt die Mengen von <paramref name="a"/> und <paramref name="b"/>.
    /// </summary>
    public void Union(int a, int b)
    {
        int ra = Find(a);
        int rb = Find(b);
        if (ra == rb)
        {
            return;
        }

        // The lower-ranked root is attached under the higher one so trees stay shallow; rank grows
        // only when both ranks were equal.
        if (_rank[ra] < _rank[rb])
        {
            (ra, rb) = (rb, ra);
        }

        _parent[rb] = ra;
        if (_rank[ra] == _rank[rb])
        {
            // Rank is a byte; union by rank keeps it near log2 of the set size, far below 255.
            _rank[ra]++;
        }
    }

    /// <summary>
    /// Liefert alle Mengen mit mindestens zwei Mitgliedern.
    /// </summary>
    public IEnumerable<List<int>> Clusters()
    {
        var buckets = new Dictionary<int, List<int>>();
        for (int i = 0; i < _parent.Length; i++)
        {
            int root = Find(i);
            if (!buckets.TryGetValue(root, out List<int>? list))
            {
                buckets[root] = list = new List<int>();
            }
            list.Add(i);
        }
        // Sets of one are dropped because a lone member has nothing to sort out; members within a
        // cluster come in ascending index order.
        return buckets.Values.Where(c => c.Count > 1);
    }
}
