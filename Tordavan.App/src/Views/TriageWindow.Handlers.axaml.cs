using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

/// <summary>The triage window's constructor and the handlers its InitializeComponent attaches.</summary>
public partial class TriageWindow
{
    private const string MaximizeGeometry = "M 0,0 H 10 V 10 H 0 Z";
    private const string RestoreGeometry = "M 2,0 H 10 V 8 M 0,2 H 8 V 10 H 0 Z";

    public TriageWindow()
    {
        InitializeComponent();
        Opened += async (_, _) =>
        {
            if (Model is { } vm) await vm.LoadAsync();
        };
        Closed += (_, _) => Model?.Dispose();
    }

    public TriageWindow(TriageViewModel viewModel) : this() => DataContext = viewModel;

    private TriageViewModel? Model => DataContext as TriageViewModel;

    private void OnChromePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnChromeDoubleTapped(object? sender, TappedEventArgs e) => ToggleMaximize();

    private void OnMinimize(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnToggleMaximize(object? sender, RoutedEventArgs e) => ToggleMaximize();

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        MaximizeGlyph.Data = Geometry.Parse(WindowState == WindowState.Maximized ? RestoreGeometry : MaximizeGeometry);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Holding the right button over the photo shows the best shot in its place.</summary>
    private void OnComparePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Model is { } vm && e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            vm.IsComparing = true;
    }

    private void OnComparePointerMoved(object? sender, PointerEventArgs e)
    {
        if (Model is { IsComparing: true } vm && !e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            vm.IsComparing = false;
    }

    private async void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm) await vm.RemoveAsync();
    }

    private async void OnFavorite(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm) await vm.FavoriteAsync();
    }

    private async void OnKeep(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm) await vm.KeepAsync();
    }

    private async void OnUndo(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm) await vm.UndoAsync();
    }
}
