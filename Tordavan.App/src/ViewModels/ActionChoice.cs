using Tordavan.Core.Actions;
using Tordavan.Core.Model;

namespace Tordavan.App.ViewModels;

/// <summary>Where marked photos go (the selectable entry of MainWindow.DataTemplates): its destination and how it is undone.</summary>
public sealed class ActionChoice(ActionKind kind)
{
    public ActionKind Kind { get; } = kind;

    public string Title => ActionWords.Destination(Kind);

    public string Description => ActionWords.ReversalText(Kind);
}
