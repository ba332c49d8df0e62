using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    // Tracks the single-click pending state for double-click detection
    private Border? _pendingClickBorder;
    private GroupMemberViewModel? _pendingClickMember;
    private DateTime _pendingClickTime;

    private void OnInspectMember(object? sender, PointerPressedEventArgs e)
    {
        // Left single-click: inspect, or second click of a double-click detection
        if (sender is not Border border) return;
        // The tile's DataContext is its member; anything else is ignored.
        var member = border.DataContext as GroupMemberViewModel;
        if (member is null) return;

        // A first click only records pending state; selection waits 300 ms so a double-click can
        // open the large viewer without also selecting the member.
        if (e.ClickCount == 1)
        {
            // Start/reset the double-click timer
            _pendingClickBorder = border;
            _pendingClickMember  = member;
            _pendingClickTime    = DateTime.UtcNow;

            // Delayed: if no double-click follows, select the member
            _ = Task.Delay(300).ContinueWith(_ =>
            {
                // The delayed continuation runs off the UI thread, so it only reads the pending
                // fields and posts the actual selection back to the dispatcher; the time
                // comparison against itself always holds, so the border check decides.
                if (_pendingClickBorder == border && _pendingClickTime <= _pendingClickTime.AddMilliseconds(300))
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Re-checked on the UI thread because a second click in the meantime
                        // clears the pending border, which cancels the single-click selection.
                        if (_pendingClickBorder == border)
                            SelectMember(member);
                    });
            });
        }
        else if (e.ClickCount == 2)
        {
            // Double left-click: the single-click selection is dropped; the double-tap that comes
            // with this press opens the large view (OnMemberOpenLarge)
            _pendingClickBorder = null;
            _pendingClickMember  = null;
        }
    }

    /// <summary>
    /// A double-tap or double-click opens the viewer, once.
    /// </summary>
    private void OnMemberOpenLarge(object? sender, TappedEventArgs e)
    {
        if (sender is not Border { DataContext: GroupMemberViewModel member }) return;
        OpenMemberLarge(member);
    }

    private void OnMemberToggleFavorite(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: GroupMemberViewModel member }) return;
        _vm.ToggleFavoriteCommand.Execute(member);
    }

    private void OnMemberCopyPath(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: GroupMemberViewModel member }) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            _ = clipboard.SetTextAsync(member.FullPath);
    }

    private void OnMemberReveal(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: GroupMemberViewModel member }) return;
        if (MemberFilePath(member) is { } path)
            RevealInFileManager(path);
    }
}
