using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

public partial class CompareWindow : Window
{
    /// <summary>
    /// Opened is hooked here because fitting needs the laid-out window size, which the constructor
    /// does not yet have.
    /// </summary>
    public CompareWindow()
    {
        InitializeComponent();
        // FitView is skipped when DataContext is not a CompareViewModel at open time.
        Opened += (_, _) =>
        {
            // Focus the window so Ctrl+V/-/= key bindings work immediately
            this.Activate();
            // Fit all tiles into view once the window has a real size
            if (DataContext is CompareViewModel vm) vm.FitView();
        };
    }
}
