namespace Tordavan.App.ViewModels;

/// <summary>
/// Capture of one triage button press. Stores a snapshot of the member's selected and
/// favorite state at the time of the press plus the choice made.
/// </summary>
public readonly record struct TriageDecision(
    GroupMemberViewModel Member,
    TriageChoice      Choice,
    bool              WasSelected,
    bool              WasFavorite);
