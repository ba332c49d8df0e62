using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using Tordavan.App.Controls;
using Tordavan.App.Models;
using Tordavan.App.Services;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    // Tracks the single-click pending state for double-click detection
    private Border? _pendingClickBorder;
    private MemberSample? _pendingClickMember;
    private DateTime _pendingClickTime;

    private void OnInspectMember(object? sender, PointerPressedEventArgs e)
    {
        // Left single-click: inspect, or second click of a double-click detection
        if (sender is not Border border) return;
        // Tiles without a MemberSample in Tag are ignored, so the click logic depends on Tag being
        // set on each tile.
        var member = border.Tag as MemberSample;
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
            // Double left-click: open the full-screen chart viewer
            _pendingClickBorder = null;
            _pendingClickMember  = null;
            OpenMemberLarge(member);
        }
    }

    /// <summary>
    /// Double-tap opens the viewer too, so a double-click may reach OpenMemberLarge from both this
    /// handler and the ClickCount == 2 branch.
    /// </summary>
    private void OnMemberOpenLarge(object? sender, TappedEventArgs e)
    {
        if (sender is not Border { Tag: MemberSample member }) return;
        OpenMemberLarge(member);
    }

    private void OnMemberCopy(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: MemberSample member }) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            _ = clipboard.SetTextAsync(_vm.FormatCopyLine(member));
    }

    private void OnMemberToggleFavorite(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: MemberSample member }) return;
        _vm.PinMemberCommand.Execute(member);
    }

    private void OnMemberCopyPath(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: MemberSample member }) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            _ = clipboard.SetTextAsync(member.FilePath);
    }

    private void OnMemberReveal(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: MemberSample member }) return;
        if (MemberFilePath(member) is { } path)
            RevealInFileManager(path);
    }
}
