using Avalonia.Controls;

namespace Tordavan.App.Views;

// Temporary: the one constructor while the MainWindow partials are out of the build (their own is in MainWindow.10).
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
