/*
 * Turns a pointer press on a feed row into selection of that row's ActivityFeedItemViewModel
 * through the view model's SelectEntryCommand.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

public partial class ActivityFeedView : UserControl
{
    public ActivityFeedView()
    {
        InitializeComponent();

        // Tunnel routing sees the press before child controls can handle it.
        AddHandler(PointerPressedEvent, OnRowPressed, RoutingStrategies.Tunnel);
    }

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not ActivityFeedViewModel vm) return;
        if (e.Source is Control ctrl && ctrl.DataContext is ActivityFeedItemViewModel item)
            vm.SelectEntryCommand.Execute(item);
    }
}
