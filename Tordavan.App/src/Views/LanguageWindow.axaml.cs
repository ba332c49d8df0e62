using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace Tordavan.App.Views;

public partial class LanguageWindow : Window
{
    public LanguageWindow()
    {
        InitializeComponent();
    }

    private void OnContinue(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void OnPanelPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Only a left press moves the window; other buttons are ignored here.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Don't start a window drag if the press was on an interactive control (e.g. a language radio button),
        // otherwise the drag swallows the click and the selection can't be changed.
        if (e.Source is Avalonia.Visual visual &&
            (visual.FindAncestorOfType<RadioButton>(includeSelf: true) is not null ||
             visual.FindAncestorOfType<Button>(includeSelf: true) is not null))
        {
            return;
        }

        // SystemDecorations is None, so there is no title bar, and dragging the background is the
        // only way to move the window.
        BeginMoveDrag(e);
    }
}
