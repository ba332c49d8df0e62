using Tordavan.Core.Localization;
using Tordavan.Core.Model;

namespace Tordavan.Core.Actions;

/// <summary>
/// Wortlaut je Aktionsart: Überschrift, Ziel und Rücknahme.
///
/// Eine Aktion trägt ihre Beschreibung selbst -- wie sie heißt, wohin sie führt und ob sie zu
/// machen ist -- nicht der Aufrufer.
///
/// Eine Art ohne Zuordnung wirft, statt einen Wortlaut zu erfinden.
/// </summary>
public static class ActionWords
{
    /// <summary>
    /// Überschrift im Bestätigungsfenster, mit der Stückzahl.
    /// </summary>
    public static string Headline(ActionKind kind, int count) => kind switch
    {
        ActionKind.Trash      => string.Format(Strings.ConfirmTrash(count), NumberFormat.Count(count)),
        ActionKind.Quarantine => string.Format(Strings.ConfirmQuarantine(count), NumberFormat.Count(count)),
        ActionKind.Export     => string.Format(Strings.ConfirmExport(count), NumberFormat.Count(count)),
        ActionKind.Relocate   => string.Format(Strings.ConfirmRelocate(count), NumberFormat.Count(count)),
        _                     => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            UnwordedKindMessage),
    };

    /// <summary>
    /// Wohin die Dateien gehen. Für Export und Umordnen ist es der gewählte Ordner; fehlt er,
    /// steht ein allgemeiner Wortlaut.
    /// </summary>
    public static string Destination(ActionKind kind, string? target = null) => kind switch
    {
        ActionKind.Trash      => Strings.DestinationTrash,
        ActionKind.Quarantine => Strings.DestinationQuarantine,
        ActionKind.Export or ActionKind.Relocate
            => string.IsNullOrWhiteSpace(target) ? Strings.DestinationChosenFolder : target!,
        _                     => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            UnwordedKindMessage),
    };

    /// <summary>
    /// Wie sich die Aktion zurücknehmen lässt.
    /// </summary>
    public static ActionReversal Reversal(ActionKind kind) => kind switch
    {
        ActionKind.Trash      => ActionReversal.SystemTrash,
        ActionKind.Quarantine => ActionReversal.Manifest,
        ActionKind.Relocate   => ActionReversal.Manifest,
        ActionKind.Export     => ActionReversal.NothingTaken,
        _                     => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            UnwordedKindMessage),
    };

    /// <summary>
    /// Wortlaut zur Rücknahme je Aktionsart.
    /// </summary>
    public static string ReversalText(ActionKind kind) => Reversal(kind) switch
    {
        ActionReversal.SystemTrash => Strings.ReversalSystemTrash,
        ActionReversal.Manifest    => Strings.ReversalManifest,
        ActionReversal.Permanent   => Strings.ReversalPermanent,
        ActionReversal.NothingTaken => Strings.ReversalNothingTaken,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Ob die Art die Datei aus der geprüften Bibliothek nimmt.
    /// </summary>
    public static bool LeavesLibrary(ActionKind kind) => kind switch
    {
        ActionKind.Trash or ActionKind.Quarantine => true,
        ActionKind.Export or ActionKind.Relocate => false,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, UnwordedKindMessage),
    };

    /// <summary>
    /// Alle Arten, die die Datei aus der geprüften Bibliothek nehmen, einmal beim Laden
    /// bestimmt.
    /// </summary>
    public static IReadOnlyList<ActionKind> LeavingKinds { get; } =
        [.. Enum.GetValues<ActionKind>().Where(LeavesLibrary)];

    /// <summary>
    /// Every switch here falls back to this message, so a new ActionKind fails loudly in every
    /// wording method until it is given a case in each.
    /// </summary>
    private const string UnwordedKindMessage =
        "Diese Aktionsart ist nicht in Worte gefasst: jede Art " +
        "sagt selbst, wie sie heisst, wohin sie fuehrt und ob sie sich zuruecknehmen laesst.";
}
