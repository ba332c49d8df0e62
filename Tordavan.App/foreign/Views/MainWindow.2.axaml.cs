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
    // ── Member tile ───────────────────────────────────────────────────────

    public IDataTemplate MemberTileTemplate =>
        new FuncDataTemplate<MemberSample>((_, _) => BuildMemberTile());

    private Icon CreateIcon(string resourceKey)
    {
        var icon = new Icon();
        icon.SetValue(Tordavan.App.Controls.Icon.DataProperty, this.FindResource(resourceKey));
        return icon;
    }

    /// <summary>
    /// Builds one tile per member in code; every binding resolves against the MemberSample data
    /// context, and the handlers read the member from the sender's Tag.
    /// </summary>
    private Control BuildMemberTile()
    {
        var tip = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("FilePath"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                },
                new TextBlock
                {
                    Text = _vm.Localization["ViewerHint"],
                    Classes = { "faint" },
                },
            },
        };

        // Disabled for single-copy members through the negated IsSingleCopy binding.
        var miShowInGroup = new MenuItem
        {
            Header = _vm.Localization["ShowInGroup"],
            [!InputElement.IsEnabledProperty] = new Binding("!IsSingleCopy"),
            Icon = CreateIcon("IconImages"),
        };
        miShowInGroup.Click += OnShowInGroup;

        var miFavorite = new MenuItem
        {
            [!HeaderedSelectingItemsControlHeader] = new Binding("FavoriteLabel"),
            Icon = CreateIcon("IconStar"),
        };
        miFavorite.Click += OnMemberToggleFavorite;

        var miReveal = new MenuItem { Header = _vm.Localization["RevealInFileManager"] };
        miReveal.Click += OnMemberReveal;

        var miCopyPath = new MenuItem
        {
            Header = _vm.Localization["CopyPath"],
            Icon = CreateIcon("IconCopy"),
        };
        miCopyPath.Click += OnMemberCopyPath;

        // The flyout order is group and favourite actions, then a separator, then file actions.
        var flyout = new MenuFlyout();
        flyout.Items.Add(miShowInGroup);
        flyout.Items.Add(miFavorite);
        flyout.Items.Add(new Separator());
        flyout.Items.Add(miReveal);
        flyout.Items.Add(miCopyPath);

        var starIcon = CreateIcon("IconStar");
        starIcon.Width = 12;
        starIcon.Height = 12;
        // A fixed dark foreground rather than a theme resource, so the star stays readable on the
        // warning-coloured badge in every theme.
        starIcon.Foreground = new ImmutableSolidColorBrush(0xFF1B1405);

        var preview = new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanImageBack"),
            Height = 210,
            CornerRadius = new CornerRadius(3, 3, 0, 0),
            Child = new Panel
            {
                Children =
                {
                    new Image
                    {
                        [!Image.SourceProperty] = new Binding("Thumbnail"),
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(1),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("PreviewStatus"),
                        Classes = { "faint" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!ToolTip.TipProperty] = new Binding("PreviewStatusTip"),
                        [!Visual.IsVisibleProperty] = new Binding("Thumbnail") { Converter = ObjectConverters.IsNull },
                    },
                    new Border
                    {
                        Margin = new Thickness(8),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(5, 3, 5, 3),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanWarn"),
                        [!Visual.IsVisibleProperty] = new Binding("IsFavorite"),
                        [ToolTip.TipProperty] = _vm.Localization["Favorite"],
                        Child = starIcon,
                    },
                    new Border
                    {
                        Margin = new Thickness(8),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(6, 2, 6, 2),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanAccentSoft"),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("TordavanAccent"),
                        BorderThickness = new Thickness(1),
                        [!Visual.IsVisibleProperty] = new Binding("IsSingleCopy"),
                        [ToolTip.TipProperty] = _vm.Localization["SingleCopyTip"],
                        Child = new TextBlock
                        {
                            Text = _vm.Localization["BadgeSingleCopy"],
                            FontSize = 9,
                            FontWeight = FontWeight.Bold,
                            LetterSpacing = 0.8,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanAccent"),
                        },
                    },
                    new Border
                    {
                        Margin = new Thickness(8),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(6, 2, 6, 2),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanSurface"),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("TordavanBorder"),
                        BorderThickness = new Thickness(1),
                        [!Visual.IsVisibleProperty] = new Binding("IsEyesClosed"),
                        [ToolTip.TipProperty] = _vm.Localization["BadgeEyesClosedTip"],
                        Child = new TextBlock
                        {
                            Text = _vm.Localization["BadgeEyesClosed"],
                            FontSize = 9,
                            FontWeight = FontWeight.Bold,
                            LetterSpacing = 0.8,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanTextMuted"),
                        },
                    },
                },
            },
        };

        var details = new StackPanel
        {
            Margin = new Thickness(12, 10, 12, 10),
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                new TextBlock
                {
                    Classes = { "mono", "muted" },
                    Inlines =
                    {
                        new Run { [!Run.TextProperty] = new Binding("DimensionsText") },
                        " ",
                        new Run { Text = "  ·  " },
                        " ",
                        new Run { [!Run.TextProperty] = new Binding("SizeText") },
                    },
                },
                new TextBlock
                {
                    Classes = { "faint" },
                    [!TextBlock.TextProperty] = new Binding("SubtitleText"),
                },
                new TextBlock
                {
                    Classes = { "faint" },
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                    [!Visual.IsVisibleProperty] = new Binding("HasStatus"),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanAccent"),
                },
            },
        };

        var divider = new Border
        {
            Height = 1,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanSurfaceAlt"),
        };

        var favoriteIcon = CreateIcon("IconStar");
        favoriteIcon.Width = 14;
        favoriteIcon.Height = 14;

        var btnFavorite = new Button
        {
            Padding = new Thickness(4),
            Margin = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
            Classes = { "iconOnly" },
            [!ToolTip.TipProperty] = new Binding("FavoriteLabel"),
            [!AutomationProperties.NameProperty] = new Binding("FavoriteLabel"),
            Content = favoriteIcon,
        };
        // Toggles the starOn class from IsFavorite so styles can colour the star without code.
        btnFavorite.BindClass("starOn", new Binding("IsFavorite"), null!);
        btnFavorite.Click += OnMemberToggleFavorite;

        var tile = new Border
        {
            Width = 288,
            Margin = new Thickness(0, 0, 14, 14),
            Classes = { "tile" },
            Cursor = new Cursor(StandardCursorType.Hand),
            [ToolTip.TipProperty] = tip,
            ContextFlyout = flyout,
            Child = new StackPanel
            {
                Children = { preview, details, divider, btnFavorite },
            },
        };
        // The tileInspected class follows IsInspected, so highlighting comes from the model rather
        // than from click handling here.
        tile.BindClass("tileInspected", new Binding("IsInspected"), null!);
        tile.PointerPressed += OnInspectMember;
        tile.DoubleTapped += OnMemberOpenLarge;
        return tile;
    }

    /// <summary>
    /// The favourite item's header is bound through this property so it follows FavoriteLabel as
    /// the favourite state changes.
    /// </summary>
    private static AvaloniaProperty HeaderedSelectingItemsControlHeader =>
        Avalonia.Controls.Primitives.HeaderedSelectingItemsControl.HeaderProperty;

    // ── Member interaction ────────────────────────────────────────────────

    /// <summary>
    /// Each call creates a new owned viewer window; repeated opens are not deduplicated.
    /// </summary>
    private void OpenMemberLarge(MemberSample member)
    {
        var viewer = new ChartViewerWindow(member) { Owner = this };
        viewer.Show();
    }

    /// <summary>
    /// Order matters: the reel scope is switched before the detail panel is shown and the inspected
    /// member set, so both see the new scope.
    /// </summary>
    private void SelectMember(MemberSample member)
    {
        // Inspecting a member when in favorites scope: switch to its reel so the
        // inspected member is immediately visible with full reel context.
        if (_vm.IsFavoritesScope && member.ReelId != string.Empty)
        {
            // A member whose ReelId matches no loaded reel leaves the scope unchanged and is still
            // inspected.
            var reel = _vm.Reels.FirstOrDefault(r => r.Id == member.ReelId);
            if (reel is not null)
                _vm.ScopedReel = reel;
        }

        _stageDetail.Show(member);
        _vm.InspectedMember = member;
    }

    private void OnMemberBadgeContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Block the Border's flyout (and its "Copy reading" item) whenever a badge context
        // menu is requested, regardless of which badge was clicked.
        e.Handled = true;
    }

    /// <summary>
    /// Only left presses copy; metric members are skipped and the event is left unhandled so it can
    /// bubble on.
    /// </summary>
    private void OnSingleCopyBadgeClick(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        if (sender is not Control { Tag: MemberSample member }) return;
        if (member.Kind is MemberKind.Metric) return;

        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            _ = clipboard.SetTextAsync(_vm.FormatCopyLine(member));
        // Marked handled so the press does not also reach the tile and start inspection.
        e.Handled = true;
    }

    /// <summary>
    /// Left click on the badge toggles favourite through the same command as the menu, then stops
    /// the press from reaching the tile.
    /// </summary>
    private void OnEyesClosedBadgeClick(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        if (sender is not Control { Tag: MemberSample member }) return;
        _vm.PinMemberCommand.Execute(member);
        e.Handled = true;
    }

    private void OnTileDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border { Tag: MemberSample member }) return;
        OpenMemberLarge(member);
    }

    private void OnJumpToSourceHover(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Parent: Control { ContextFlyout: MenuFlyout flyout } })
            UpdateJumpToSourceItems(flyout);
    }

    /// <summary>
    /// Items without a member, or whose file is not in the file table, are disabled and keep their
    /// previous header.
    /// </summary>
    private void UpdateJumpToSourceItems(MenuFlyout flyout)
    {
        foreach (var item in flyout.Items)
        {
            if (item is not MenuItem { Tag: MemberSample member } menuItem) continue;
            var name = _fileTable?.GetFile(member.FileId)?.Path is { } fp
                ? Path.GetFileNameWithoutExtension(fp) : null;
            menuItem.IsEnabled = name is not null;
            if (name is not null)
                menuItem.Header = $"{_vm.Localization["JumpToSourceFmt"]} \"{name}\"";
        }
    }

    private void OnJumpToSourceFlyoutOpening(object? sender, System.EventArgs e)
    {
        if (sender is MenuFlyout flyout) UpdateJumpToSourceItems(flyout);
    }

    private void OnJumpToSource(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: MemberSample member }) return;
        // A member whose file is not found in the table does nothing; the bus call is
        // fire-and-forget.
        if (_fileTable?.GetFile(member.FileId) is { } file)
            _ = _switchReelsBus?.SwitchToReelAsync(file.ReelId, member.FilePath);
    }

    private void OnShowInGroup(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: MemberSample member }) return;
        _ = _switchReelsBus?.ShowSensorInGroupsAsync(member.FilePath);
    }

    // ── Share ─────────────────────────────────────────────────────────────

    private async void OnShareClick(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        var mi = new MenuItem
        {
            Header    = _vm.Localization["ExportCard"],
            IsEnabled = _vm.InspectedMember is not null,
        };
        mi.Click += async (_, _) => await OnExportCardAsync();

        var miGroup = new MenuItem
        {
            Header    = _vm.Localization["GroupHealthSummary"],
            IsEnabled = _vm.CanExportGroupHealth,
        };
        miGroup.Click += async (_, _) => await OnExportGroupHealthAsync();

        menu.Items.Add(mi);
        menu.Items.Add(miGroup);

        // If no button is found the menu is opened with a null anchor.
        var btn = BtnSharePanel.FindDescendantOfType<Button>();
        if (btn is not null) menu.PlacementTarget = btn;

        menu.Open(btn);
        await Task.CompletedTask;
    }

    // ── Group chip interaction ────────────────────────────────────────────

    private void OnGroupChipTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Border { Tag: string groupKey })
            _vm.ToggleFilterCommand.Execute(groupKey);
    }

    private void OnIgnoreGroup(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem miIgnore && miIgnore.Tag is string groupKey)
            _vm.ToggleIgnoreCommand.Execute(groupKey);
    }

    private void OnClearCategories(object? sender, RoutedEventArgs e) =>
        _vm.ClearCategories();

    private void OnGroupChipSharingChanged(object? sender, PointerEventArgs e)
    {
        if (sender is not Border { Tag: string groupKey }) return;
        // Pip state on the previously hovered group is cleared before the hover moves, so only one
        // group shows pip state.
        _vm.HoveredGroup?.ClearSharingPipState();
        _vm.HoveredGroup = _vm.VisibleGroups.FirstOrDefault(g => g.Key == groupKey);
    }

    private void OnGroupChipHealthChanged(object? sender, PointerEventArgs e)
    {
        if (sender is not Border { Tag: string groupKey }) return;
        _vm.HoveredGroup?.ClearHealthPipState();
        _vm.HoveredGroup = _vm.VisibleGroups.FirstOrDefault(g => g.Key == groupKey);
    }

    // ── Legend colour swatch ──────────────────────────────────────────────

    private void OnHealthIconHover(object? sender, PointerEventArgs e)
    {
        // Hover pulses the group's primary members and picks the first logical folder watch that
        // contains the entry's path, or null if none does.
        if (sender is Icon swatch && swatch.Data is IngestHealthEntry entry && _ingestRegistry is not null)
        {
            _pulseService.Pulse(entry.Group.GetOrderedPrimaryMemberIds(_ingestRegistry), reason: PulseReason.Hover);
            _hoveredHealthEntry = entry;
            _vm.HoveredLogicalFolderWatch = _ingestRegistry.LogicalFolderWatches
                .FirstOrDefault(lf => lf.Members.Any(m => m.Path == entry.Path));
        }
    }

    private void OnHealthIconUnhover(object? sender, PointerEventArgs e)
    {
        _hoveredHealthEntry = null;
        _vm.HoveredLogicalFolderWatch = null;
        _pulseService.ClearPulse(PulseReason.Hover);
    }

    // ── Sharing swatch ────────────────────────────────────────────────────

    private void OnSharingSwatchHover(object? sender, PointerEventArgs e)
    {
        if (sender is Header header && header.Tag is FileGroupResult group)
        {
            // Falls back to a 60000 ms merge window when no manifest is loaded.
            _pulseService.Pulse(group.GetOrderedPrimaryMemberIds(_vm.Manifest?.DefaultGroupMergeWindowMs ?? 60_000), reason: PulseReason.Hover);
        }
    }

    private void OnSharingSwatchUnhover(object? sender, PointerEventArgs e) => _pulseService.ClearPulse(PulseReason.Hover);

    // ── Badge hover ───────────────────────────────────────────────────────

    private void OnBadgeHover(object? sender, PointerEventArgs e)
    {
        // Nothing pulses while the ingest registry is null, although the pulse itself uses only
        // the file id.
        if (sender is Header header && header.Tag is MemberSample member && _ingestRegistry is not null)
        {
            _pulseService.Pulse([member.FileId], reason: PulseReason.Hover);
            _hoveredMemberBadge = member;
        }
    }

    private void OnBadgeUnhover(object? sender, PointerEventArgs e)
    {
        _hoveredMemberBadge = null;
        _pulseService.ClearPulse(PulseReason.Hover);
    }

    private void OnTileHover(object? sender, PointerEventArgs e)
    {
        if (sender is not Border { Tag: MemberSample sample }) return;
        if (_ingestRegistry is null) return;
        _pulseService.Pulse([sample.FileId], reason: PulseReason.Hover);
        _hoveredMemberBadge = sample;
    }

    private void OnTileUnhover(object? sender, PointerEventArgs e)
    {
        _hoveredMemberBadge = null;
        _pulseService.ClearPulse(PulseReason.Hover);
    }

    // ── Context menu ──────────────────────────────────────────────────────

    private void OnToggleAllGroups(object? sender, RoutedEventArgs e) =>
        _vm.ToggleAllGroups();

    /// <summary>
    /// Left press on a folder control opens the replace-folder menu anchored to that control.
    /// </summary>
    private void OnFolderReplaceClick(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        if (sender is not Control { Tag: LogicalFolderWatch lf }) return;
        ShowChangeFolderMenu(sender as Control ?? TileWall, lf);
        e.Handled = true;
    }


    private void OnReplaceFolderClick(object? sender, RoutedEventArgs e)
    {
        // Acts on the first menu item whose DataContext is a LogicalFolderWatch and ignores the
        // rest; the flyout is assumed to exist.
        foreach (var item in TileWall.ContextFlyout!.Items)
        {
            if (item is not MenuItem { DataContext: LogicalFolderWatch lf } mi) continue;
            ShowChangeFolderMenu(mi, lf);
            break;
        }
    }

    private void ShowChangeFolderMenu(Control? anchor, LogicalFolderWatch lf)
    {
        var menu = new ContextMenu();
        var miReplace = new MenuItem { Header = _vm.Localization["ReplaceFolder"], Tag = lf };
        miReplace.Click += OnReplaceFolder;
        menu.Items.Add(miReplace);
        menu.PlacementTarget = anchor;
        menu.Open(anchor);
    }

    // ── Sidebar / Files tab ───────────────────────────────────────────────

    private void OnCollapseRailClick(object? sender, RoutedEventArgs e) =>
        _vm.IsRailCollapsed = true;

    private void OnExpandRailClick(object? sender, RoutedEventArgs e) =>
        _vm.IsRailCollapsed = false;

    // ── Legend context menu: zone pips ───────────────────────────────────

    public void OnSharingScoreClick(object? sender, PointerPressedEventArgs e)
    {
        // Ignore all pointer events originating from a zone pip control — the pip
        // elements handle their own clicks via their own handlers.
        if (IsFromSharingPip(e.Source)) return;
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        if (sender is not Control { Tag: FileGroupResult group } ctrl) return;
        _vm.ToggleFilterCommand.Execute(group.Key);
        e.Handled = true;
    }

    public void OnHealthScoreClick(object? sender, PointerPressedEventArgs e)
    {
        if (IsFromHealthPip(e.Source)) return;
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        if (sender is not Control { Tag: FileGroupResult group } ctrl) return;
        _vm.ToggleFilterCommand.Execute(group.Key);
        e.Handled = true;
    }

    private void OnFolderHealthClick(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        if (sender is not Control { Tag: LogicalFolderWatch lf }) return;
        // The folder is marked seen before the scope changes; tab index 2 is the stats tab this
        // view opens for folder health.
        SubscriptionService.MarkSeen(lf.FolderId);
        _vm.FolderScope = lf.FolderId;
        _vm.StatsTab = 2;
        e.Handled = true;
    }

    /// <summary>Walks up the visual tree from the hit-test source and returns
    /// true if it or any ancestor is tagged with a sharing summary.
    /// Used to detect whether a pointer event originated from a zone pip control.</summary>
    private static bool IsFromSharingPip(object? source)
    {
        var current = source as Visual;
        while (current is not null)
        {
            if (current is Control { Tag: SharingMatrixSummary })
                return true;
            current = current.GetVisualParent() as Visual;
        }
        return false;
    }

    private static bool IsFromHealthPip(object? source)
    {
        var current = source as Visual;
        while (current is not null)
        {
            if (current is Control { Tag: GroupHealthSummary })
                return true;
            current = current.GetVisualParent() as Visual;
        }
        return false;
    }

    private void OnMemberCopy(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: MemberSample member }) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            _ = clipboard.SetTextAsync(_vm.FormatCopyLine(member));
    }
}
