namespace Tordavan.App.ViewModels;

/// <summary>One decided duel, with the marks both sides had before it, for undo.</summary>
public sealed record DuelStep(
    int Index,
    GroupMemberViewModel King,
    GroupMemberViewModel Challenger,
    DuelChoice Choice,
    bool KingWasSelected,
    bool ChallengerWasSelected);
