using Tordavan.Core.Localization;
using Tordavan.Core.Model;

namespace Tordavan.Core.Grouping;

/// <summary>
/// Verschiedene Weisen, die Qualitaet einer Datei in Worten auszudruecken.
/// Sie gelten nur in der Anzeige - die Datenbank und die Sortierung rechnen weiterhin mit Zahlen.
/// </summary>
/// <remarks>
/// <para>
/// Warum nicht einfach Zahlen ohne Kommentar? Ein Wert wie <c>394,8</c> sagt einem
/// Fotografierenden nichts: Ist das Bild verwackelt? Ist das gut? Das Wort nimmt die Deutung ab.
/// </para>
/// <para>
/// Die Grenzwerte der Schaerfe: unter <c>60</c> verwackelt, unter <c>150</c> weich, unter
/// <c>400</c> brauchbar, unter <c>1200</c> scharf, darueber sehr scharf.
/// </para>
/// </remarks>
public static class QualityWords
{
    /// <summary>
    /// Zwei Werte, deren Verhaeltnis um weniger als diesen Anteil von 1 abweicht, gelten als Gleichstand.
    /// </summary>
    public const double NoiseBand = 0.05;

    /// <summary>
    /// Die Darstellung, die gilt, wenn ein Aufruf keine eigene angibt.
    /// </summary>
    public static MetricStyle Style { get; set; }

    /// <summary>
    /// Nennt die Schaerfe mit einem Wort.
    /// </summary>
    /// <param name="laplacianVariance">Der gemessene Wert; <c>null</c>, wenn noch keiner vorliegt.</param>
    public static string Sharpness(double? laplacianVariance)
    {
        // Patterns are tried top to bottom, so each bound is an exclusive upper limit: 60 is
        // already "soft", 150 "usable", 1200 "very sharp". Negative values fall into the first
        // numeric arm.
        return laplacianVariance switch
        {
            null => Strings.WordNotMeasured,
            < QualityScorer.BlurryBelow => Strings.WordShaky,
            < 150 => Strings.WordSoft,
            < QualityScorer.SharpFrom => Strings.WordUsable,
            < 1200 => Strings.WordSharp,
            _ => Strings.WordVerySharp,
        };
    }

    /// <summary>
    /// Nennt die Belichtungsguete mit einem Wort.
    /// </summary>
    public static string Exposure(double? score)
    {
        // Same ordering rule as for sharpness: 0.35 counts as usable, 0.75 as balanced; any score
        // from 0.75 upward, even above 1, is balanced.
        return score switch
        {
            null => Strings.WordNotMeasured,
            < 0.35 => Strings.WordDifficult,
            < 0.55 => Strings.WordUsable,
            < 0.75 => Strings.WordGood,
            _ => Strings.WordBalanced,
        };
    }

    /// <summary>
    /// Vergleicht die Schaerfe eines Fotos mit der des Behalte-Kandidaten der Gruppe.
    /// </summary>
    /// <remarks>
    /// Fehlt einer der beiden Werte oder ist er nicht positiv, ergibt sich <see cref="string.Empty"/>.
    /// Liegen die Werte innerhalb von <see cref="NoiseBand"/> beieinander, gelten sie als gleich;
    /// sonst wird die Abweichung in Prozent genannt.
    /// </remarks>
    /// <param name="own">Der Schaerfewert dieses Fotos.</param>
    /// <param name="keeper">Der des Behalte-Kandidaten.</param>
    public static string SharpnessVersusKeeper(double? own, double? keeper)
    {
        // A non-positive keeper value would make the ratio infinite, negative or NaN, so both
        // values must be strictly positive before dividing.
        if (own is not { } value || keeper is not { } best || best <= 0 || value <= 0)
        {
            return string.Empty;
        }

        double ratio = value / best;
        // Both bounds are exclusive: with NoiseBand 0.05, a ratio of exactly 0.95 or 1.05 is not a
        // tie and is reported as 5 %.
        if (ratio is > 1.0 - NoiseBand and < 1.0 + NoiseBand)
        {
            return Strings.SharpnessSameAsBest;
        }

        // Example: own 300, keeper 400 gives ratio 0.75 and "25" softer; own 500, keeper 400 gives
        // ratio 1.25 and "25" sharper.
        int percent = (int)Math.Round(Math.Abs(1.0 - ratio) * 100);
        return ratio < 1.0
            ? string.Format(Strings.SharpnessSofter, percent)
            : string.Format(Strings.SharpnessSharper, percent);
    }

    /// <summary>
    /// Vergleicht den Wert dieser Datei mit einem anderen derselben Gruppe, etwa dem des Behalte-Kandidaten.
    /// </summary>
    /// <remarks>
    /// Weichen die Werte um weniger als <see cref="NoiseBand"/> voneinander ab, gelten sie als gleich.
    /// </remarks>
    /// <param name="own">Der Wert dieser Datei.</param>
    /// <param name="reference">Der Vergleichswert.</param>
    public static MetricComparison Compare(double? own, double? reference)
    {
        // Same guard as SharpnessVersusKeeper: a zero or negative value has no meaningful ratio
        // and yields Unknown rather than Worse.
        if (own is not { } value || reference is not { } other || value <= 0 || other <= 0)
        {
            return MetricComparison.Unknown;
        }

        double ratio = value / other;
        // Identical band to SharpnessVersusKeeper, so the word and the comparison never disagree
        // about a tie.
        if (ratio is > 1.0 - NoiseBand and < 1.0 + NoiseBand)
        {
            return MetricComparison.Same;
        }

        return ratio > 1.0 ? MetricComparison.Better : MetricComparison.Worse;
    }

    /// <summary>
    /// Nennt die Aufloesung in einem knappen Wort, etwa <c>18,2 MP</c>. Leer, solange die Pixelzahl
    /// unbekannt ist.
    /// </summary>
    public static string Megapixels(long pixels)
        => pixels > 0 ? NumberFormat.Decimal1(pixels / 1_000_000.0) + " MP" : string.Empty;

    /// <summary>
    /// Nennt die Schaerfe als Wort, als Zahl oder beides.
    /// </summary>
    /// <param name="laplacianVariance">Der gemessene Wert; <c>null</c>, wenn noch keiner vorliegt.</param>
    /// <param name="style">Die Darstellung; <c>null</c> folgt der gemeinsamen Voreinstellung.</param>
    public static string SharpnessLabel(double? laplacianVariance, MetricStyle? style = null)
        => Format(Sharpness(laplacianVariance), laplacianVariance, style ?? Style, v => NumberFormat.Count((long)Math.Round(v)));

    /// <summary>Nennt die Belichtungsguete als Wort, als Zahl oder beides.</summary>
    /// <param name="score">Der berechnete Wert; <c>null</c>, wenn noch keiner vorliegt.</param>
    /// <param name="style">Die Darstellung; <c>null</c> folgt der gemeinsamen Voreinstellung.</param>
    public static string ExposureLabel(double? score, MetricStyle? style = null)
        => Format(Exposure(score), score, style ?? Style, v => $"{Math.Round(v * 100)} %");

    /// <summary>
    /// Setzt das Wort, die Zahl bzw. beides zusammen. Ohne Messwert steht immer das Wort da.
    /// </summary>
    private static string Format(string word, double? value, MetricStyle style, Func<double, string> number)
    {
        // Without a value the number formatter is never called, so Numbers style still shows the
        // "not measured" word instead of an empty string.
        if (value is not { } measured)
        {
            return word;
        }

        return style switch
        {
            MetricStyle.Numbers => number(measured),
            MetricStyle.Both => word + " (" + number(measured) + ")",
            _ => word,
        };
    }

    /// <summary>
    /// Nennt die wichtigsten Eckdaten einer Datei kurz unterhalb der Dateiliste.
    /// </summary>
    /// <param name="file">Die Datei, deren Eckdaten gelten.</param>
    /// <param name="style">Die Darstellung; <c>null</c> folgt der gemeinsamen Voreinstellung.</param>
    public static string Describe(MediaFile file, MetricStyle? style = null)
    {
        var parts = new List<string>(3);
        if (file.BlurScore is not null)
        {
            parts.Add(SharpnessLabel(file.BlurScore, style));
        }
        if (file.ExposureScore is not null)
        {
            // The exposure label is wrapped in a localized frame; the sharpness label stands
            // alone.
            parts.Add(string.Format(Strings.RawExposure, ExposureLabel(file.ExposureScore, style)));
        }
        if (file.Has(MediaFlags.Screenshot))
        {
            parts.Add("Screenshot");
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Die Messwerte als Zahlen mit ihren Grenzen, gut geeignet zur Erklaerung einer Wahl.
    /// </summary>
    public static string Raw(MediaFile file)
    {
        var parts = new List<string>(3);
        if (file.BlurScore is { } blur)
        {
            // The thresholds quoted here repeat the boundaries in Sharpness and must change
            // together with them.
            parts.Add($"Laplace-Varianz {blur:F0} (verwackelt unter 60, scharf ab 400)");
        }
        if (file.ExposureScore is { } exposure)
        {
            // Exposure is stored as a fraction; it is shown scaled to 0-100, e.g. 0.62 becomes "62
            // von 100".
            parts.Add($"Belichtungsguete {exposure * 100:F0} von 100");
        }
        return string.Join("\n", parts);
    }
}
