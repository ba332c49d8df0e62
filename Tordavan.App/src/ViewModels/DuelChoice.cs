namespace Tordavan.App.ViewModels;

/// <summary>What one duel step decided about the challenger.</summary>
public enum DuelChoice
{
    /// <summary>The king stays; the challenger is marked for removal.</summary>
    KeepKing,

    /// <summary>The challenger becomes the keeper; the old king is marked.</summary>
    Promote,

    /// <summary>Both stay; the challenger is unmarked.</summary>
    KeepBoth
}
