using System.Globalization;
using System.Text;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;

namespace Tordavan.Core.Actions;

/// <summary>
/// Exportiert einen Prüfstand nach CSV.
///
/// Eine Überschrift und je Datei eine Zeile, in der Reihenfolge, in der der Nutzer die Gruppen
/// gesehen hat: der Auszug beschreibt, worüber gerade entschieden wurde, kein Inventar aller
/// bekannten Dateien.
/// </summary>
public static class CsvExport
{
    /// <summary>
    /// <paramref name="selectedFileIds"/> ist die Auswahl, die der Nutzer in diesem Bildschirm
    /// getroffen hat; sie bestimmt, welche Dateien als zu entfernen ausgegeben werden.
    /// </summary>
    public static void WriteSelection(
        string path,
        IReadOnlyList<CandidateGroup> groups,
        IReadOnlyCollection<long> selectedFileIds)
    {
        // A HashSet passed in is used as is; any other collection is copied once so each Contains
        // stays a constant-time lookup.
        var selected = selectedFileIds as HashSet<long> ?? [.. selectedFileIds];

        // The byte order mark is written so spreadsheet programs read the file as UTF-8; append:
        // false replaces any earlier export at the same path.
        using var w = new StreamWriter(path, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        w.WriteLine(Strings.CsvHeader);

        foreach (var group in groups)
        {
            foreach (var member in group.Members)
            {
                // Keeper wins over selection: a keeper that is also among the selected ids is
                // still written as kept.
                var isKeeper = member.Id == group.KeeperId;
                var isMarkedForRemoval = selected.Contains(member.Id);
                var keep = isKeeper ? Strings.CsvKeep
                    : isMarkedForRemoval ? Strings.CsvRemove
                    : Strings.CsvUndecided;

                // Fields are joined by semicolons, and only text fields are quoted, so a path or
                // reason containing a semicolon stays in one column.
                w.WriteLine(string.Join(';',
                    group.Id.ToString(CultureInfo.InvariantCulture),
                    Describe(group.Kind),
                    keep,
                    Quote(member.Path),
                    member.SizeBytes.ToString(CultureInfo.InvariantCulture),
                    member.Width.ToString(CultureInfo.InvariantCulture),
                    member.Height.ToString(CultureInfo.InvariantCulture),
                    member.TakenAt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty,
                    Quote((member.CameraMake + " " + member.CameraModel).Trim()),
                    Number(member.BlurScore),
                    Number(member.ExposureScore),
                    Number(member.QualityScore),
                    Quote(group.Reason)));
            }
        }
    }

    /// <summary>
    /// Langer Name der Gruppenart für den Export.
    /// </summary>
    public static string Describe(GroupKind kind) => kind switch
    {
        GroupKind.ExactDuplicate  => Strings.KindExactLong,
        GroupKind.VisualDuplicate => Strings.KindVisualLong,
        GroupKind.Burst           => Strings.KindBurstLong,
        _                         => kind.ToString(),
    };

    /// <summary>
    /// Scores keep up to three decimals with a dot, e.g. 0.12345 becomes 0.123 and 2.0 becomes 2.
    /// </summary>
    private static string Number(double? value)
        => value is null ? string.Empty : value.Value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// CSV-übliches Escaping für ein Textfeld: jeder nicht leere Wert steht in Anführungszeichen.
    /// </summary>
    private static string Quote(string? value)
    {
        // Null and empty both become an unquoted empty field, so the two cannot be told apart in
        // the output.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Anführungszeichen im Text werden verdoppelt.
        var escaped = value.Replace("\"", "\"\"");
        return "\"" + escaped + "\"";
    }
}
