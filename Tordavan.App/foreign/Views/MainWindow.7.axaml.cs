using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Tordavan.App.Controls;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // KeyDown receives key events that bubble up from focused children, but not ones a child
        // has already marked handled.
        KeyDown += OnGlobalKeyDown;
    }

    private void OnGlobalKeyDown(object? sender, KeyEventArgs e)
    {
        // No shortcut does anything until the view model is attached.
        if (DataContext is not MainWindowViewModel vm) return;

        // HasFlag is also true when other modifiers are held with Control, so Ctrl+Shift+R still
        // refreshes.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        switch (e.Key)
        {
            // F5 and Ctrl+R both run the same refresh.
            case Key.F5:
                vm.RefreshCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.R when ctrl:
                vm.RefreshCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.N when ctrl:
                vm.TriggerProcessCommand.Execute(null);
                e.Handled = true;
                break;
            // D1 to D4 are the top-row digits. Numpad digits are separate Key values and do not
            // match.
            case Key.D1 when ctrl:
                // The route names are passed to NavigateCommand exactly as written.
                vm.NavigateCommand.Execute("Images");
                e.Handled = true;
                break;
            case Key.D2 when ctrl:
                vm.NavigateCommand.Execute("Clients");
                e.Handled = true;
                break;
            case Key.D3 when ctrl:
                vm.NavigateCommand.Execute("ImageActivity");
                e.Handled = true;
                break;
            case Key.D4 when ctrl:
                vm.NavigateCommand.Execute("ClientActivity");
                e.Handled = true;
                break;
            case Key.Escape:
                // Escape stays unhandled when nothing is selected, so it keeps bubbling to other
                // handlers.
                if (vm.SelectedMenuItems.Count > 0)
                {
                    vm.ClearSelectionCommand.Execute(null);
                    e.Handled = true;
                }
                break;
            // Without a multi-selection no case matches, and Ctrl+Delete is left unhandled.
            case Key.Delete when ctrl && vm.HasMultiSelection:
                vm.BulkActionCommand.Execute("delete");
                e.Handled = true;
                break;
        }
    }
}
