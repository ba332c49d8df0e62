using Tordavan.Core.Model;

namespace Tordavan.Core.Grouping;

/// <summary>
/// Waehlt das zu behaltende Mitglied einer Gruppe und prueft die Gruppe auf ihre Invarianten.
/// </summary>
public static class SelectionPolicy
{
    /// <summary>Begriffe im Dateinamen, die auf eine Kopie deuten.</summary>
    private static readonly string[] CopyMarkers =
    {
        " - kopie", " – kopie", "-kopie", "_kopie", " kopie", "(kopie)",
        " - copy", "-copy", "_copy", " copy", "(copy)",
        "duplicate", "-dup", "_dup",
        " (1)", " (2)", " (3)", "_1.", "-1.",
    };

    /// <summary>
    /// Baut eine Gruppe und waehlt ihren Behalte-Kandidaten.
    /// </summary>
    /// <param name="kind">Art der Uebereinstimmung.</param>
    /// <param name="members">Die Mitglieder, mindestens zwei.</param>
    /// <param name="visualDistance">Hamming-Distanz zu anderen Gruppen.</param>
    /// <param name="sidecars">Aus <see cref="SidecarPairs.Within"/>.</param>
    /// <exception cref="ArgumentException">Zu wenige Mitglieder.</exception>
    /// <exception cref="InvalidOperationException">Die gebaute Gruppe verletzt eine Invariante.</exception>
    public static CandidateGroup Create(
        GroupKind kind,
        IReadOnlyList<MediaFile> members,
        int visualDistance = 0,
        IReadOnlyDictionary<long, long>? sidecars = null)
    {
        ArgumentNullException.ThrowIfNull(members);
        // Single members form no group, matching UnionFind.Clusters, which drops sets of one.
        if (members.Count < 2)
        {
            throw new ArgumentException("Eine Gruppe braucht mindestens zwei Mitglieder.", nameof(members));
        }

        MediaFile keeper = ChooseKeeper(kind, members);
        var group = new CandidateGroup
        {
            Kind = kind,
            Members = members,
            KeeperId = keeper.Id,
            VisualDistance = visualDistance,
            Sidecars = sidecars ?? new Dictionary<long, long>(),
        };
        // Validation runs after the keeper is chosen, so a keeper that is not in Members surfaces
        // here as an exception.
        Validate(group);
        return group;
    }

    /// <summary>
    /// Prueft die Gruppeninvarianten; ein Verstoss wird zum Fehler.
    /// </summary>
    public static void Validate(CandidateGroup group)
    {
        if (group.Members.Count < 2)
        {
            throw new InvalidOperationException($"Gruppe {group.Id}: weniger als zwei Mitglieder.");
        }

        // Counting by Id rather than reference also catches two member entries sharing the
        // keeper's Id.
        int keeperCount = group.Members.Count(m => m.Id == group.KeeperId);
        if (keeperCount != 1)
        {
            throw new InvalidOperationException($"Gruppe {group.Id}: genau ein Behalte-Kandidat erwartet, gefunden {keeperCount}.");
        }
        if (group.CandidateCount < 1)
        {
            throw new InvalidOperationException($"Gruppe {group.Id}: kein Loeschkandidat uebrig.");
        }
        // At least one member must remain outside the deletion candidates; the keeper alone is not
        // enough if it was counted as a candidate.
        if (group.CandidateCount >= group.Members.Count)
        {
            throw new InvalidOperationException($"Gruppe {group.Id}: alle Mitglieder waeren Loeschkandidaten. Verstoss gegen F-51.");
        }
    }

    /// <summary>
    /// Das Mitglied, dessen Behalten eine Person von Hand bestimmt hat.
    /// </summary>
    /// <remarks>
    /// Eine von Hand getroffene Wahl geht dem Vorschlag des Rechners vor. Gibt es mehrere, gilt die
    /// juengste; bei gleicher Zeit entscheidet der Pfad.
    /// </remarks>
    public static MediaFile? HumanChoice(IReadOnlyList<MediaFile> members)
        => members
            .Where(m => m.KeeperChosenUtc is not null)
            .OrderByDescending(m => m.KeeperChosenUtc!.Value)
            .ThenBy(m => m.Path, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// Waehlt das zu behaltende Mitglied: zuerst eine Wahl von Hand, bei exakten Duplikaten dann
    /// Name, Tiefe und Alter, sonst die Qualitaet.
    /// </summary>
    public static MediaFile ChooseKeeper(GroupKind kind, IReadOnlyList<MediaFile> members)
    {
        // Eine von Hand getroffene Wahl geht vor.
        MediaFile? human = HumanChoice(members);
        if (human is not null)
        {
            return human;
        }

        // Exact duplicates have identical content, so measured quality cannot separate them and
        // only name, depth, time and path decide. Both orderings end on the ordinal path; the
        // quality one's noise band is not transitive, so it is taken over the members in path
        // order, and the choice does not depend on input order.
        return kind == GroupKind.ExactDuplicate
            ? members
                .OrderBy(m => m, IdentityComparer.Instance)
                .First()
            : members
                .OrderBy(m => m.Path, StringComparer.Ordinal)
                .OrderBy(m => m, new QualityComparer(members))
                .First();
    }

    /// <summary>0 = sieht aus wie das Original, 1 = deutet auf eine Kopie.</summary>
    internal static int LooksLikeCopy(MediaFile file)
    {
        // Lowercasing once lets all markers be matched ordinally; the markers are therefore
        // written in lowercase.
        string name = file.FileName.ToLowerInvariant();
        foreach (string marker in CopyMarkers)
        {
            // Markers are plain substrings, so "_1." also matches names such as "img_1.jpg"; any
            // hit ranks the file behind one without a hit.
            if (name.Contains(marker, StringComparison.Ordinal))
            {
                return 1;
            }
        }
        return 0;
    }

#pragma warning disable SA1204 // gruppierte Helfer der Vergleichsklassen bleiben in dieser zusammenhaengenden Datei
    private static int Depth(string path)
    {
        int depth = 0;
        foreach (char ch in path)
        {
            // Both separators are counted so that mixed "/" and "\" paths get a comparable depth;
            // fewer separators rank first.
            if (ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar)
            {
                depth++;
            }
        }
        return depth;
    }

    /// <summary>
    /// Vergleicht ohne Messwerte: Kopienmerkmal, Ordnertiefe, Aenderungszeit, Namenslaenge, Pfad.
    /// Gilt fuer exakte Duplikate.
    /// </summary>
    private sealed class IdentityComparer : IComparer<MediaFile>
    {
        public static readonly IdentityComparer Instance = new();

        public int Compare(MediaFile? a, MediaFile? b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }
            if (a is null)
            {
                return 1;
            }
            if (b is null)
            {
                return -1;
            }

            int byCopy = LooksLikeCopy(a).CompareTo(LooksLikeCopy(b));
            if (byCopy != 0)
            {
                return byCopy;
            }

            int byDepth = Depth(a.Path).CompareTo(Depth(b.Path));
            if (byDepth != 0)
            {
                return byDepth;
            }

            // Earlier modification time ranks first within equal depth.
            int byTime = a.ModifiedUtc.CompareTo(b.ModifiedUtc);
            if (byTime != 0)
            {
                return byTime;
            }

            int bySize = a.FileName.Length.CompareTo(b.FileName.Length);
            return bySize != 0 ? bySize : string.CompareOrdinal(a.Path, b.Path);
        }
    }

    private sealed class QualityComparer : IComparer<MediaFile>
    {
        // Abstand, unter dem zwei Qualitaetswerte als gleich gelten.
        private const double NoiseBand = 0.005;

        // Als Ableitung gilt, wer in der Zahl der Bildpunkte mehr als achtfach hinter dem
        // groessten Mitglied liegt, etwa ein Vorschaubild hinter dem Foto. Seine Schaerfewerte
        // sind mit denen des Originals nicht vergleichbar.
        private const long DerivativeFactor = 8;

        private readonly double _maxBlur;
        private readonly long _maxPixels;
        private readonly bool _hasSharpnessData;

        public QualityComparer(IReadOnlyList<MediaFile> members)
        {
            // A missing blur value counts as 0, so a group where no member has a positive value
            // falls back to absolute scores in ScoreOf.
            _maxBlur = members.Max(m => m.BlurScore ?? 0);
            _maxPixels = members.Max(m => m.Pixels);
            _hasSharpnessData = _maxBlur > 0;
        }

        /// <summary>
        /// Example: the largest member has 24,000,000 pixels; a file with 2,000,000 pixels is a
        /// derivative, since 16,000,000 &lt; 24,000,000; one with 3,000,000 is not, since
        /// 24,000,000 is not below 24,000,000. Unknown pixel counts (0) never make a file a
        /// derivative.
        /// </summary>
        private bool IsDerivative(MediaFile file)
            => _maxPixels > 0 && file.Pixels > 0 && file.Pixels * DerivativeFactor < _maxPixels;

        /// <summary>
        /// When sharpness exists, scores are relative to the group's best blur and resolution so
        /// members are judged against each other; otherwise a stored score is used, else one
        /// computed from the file alone.
        /// </summary>
        private double ScoreOf(MediaFile file)
            => _hasSharpnessData ? QualityScorer.RelativeScore(file, _maxBlur, _maxPixels) : file.QualityScore ?? QualityScorer.Score(file);

        public int Compare(MediaFile? a, MediaFile? b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }
            if (a is null)
            {
                return 1;
            }
            if (b is null)
            {
                return -1;
            }

            // Bearbeitete Stufen zuerst vergleichen.
            int processed = (b.Stage >= AnalysisStage.Signature).CompareTo(a.Stage >= AnalysisStage.Signature);
            if (processed != 0)
            {
                return processed;
            }

            // Eine Ableitung tritt hinter ihr Original zurueck.
            int derivative = IsDerivative(a).CompareTo(IsDerivative(b));
            if (derivative != 0)
            {
                return derivative;
            }

            double scoreA = ScoreOf(a);
            double scoreB = ScoreOf(b);
            // The band 0.005 is an absolute difference of scores, unlike the relative 5 % band in
            // QualityWords.
            if (Math.Abs(scoreA - scoreB) > NoiseBand)
            {
                // Arguments are swapped so the higher score sorts first; pixels and size below are
                // swapped for the same reason.
                return scoreB.CompareTo(scoreA);
            }

            // Bei gleicher Qualitaet wiegt die Aufloesung mehr als die Dateigroesse.
            int byPixels = b.Pixels.CompareTo(a.Pixels);
            if (byPixels != 0)
            {
                return byPixels;
            }

            int bySize = b.SizeBytes.CompareTo(a.SizeBytes);
            if (bySize != 0)
            {
                return bySize;
            }

            // Unter gleichen Messwerten entscheiden Kopienmerkmal und Pfad.
            int byCopy = LooksLikeCopy(a).CompareTo(LooksLikeCopy(b));
            // The ordinal path is the final tie-breaker, keeping the order total and repeatable.
            return byCopy != 0 ? byCopy : string.CompareOrdinal(a.Path, b.Path);
        }
    }
#pragma warning restore SA1204
}
