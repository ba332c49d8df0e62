namespace Tordavan.App.ViewModels;

/// <summary>The three round buttons of the triage window.</summary>
public enum TriageChoice
{
    Remove,
    Favorite,
    Keep
}
