/*
 * Builds, in code, the card that shows one member on the board, and a helper that turns a geometry
 * resource into a fresh icon control. Every tile binds against the DataContext it is given. That
 * one object supplies the thumbnail, texts and the flags that switch badges, menu items and footer
 * controls on and off. Clicks and menu choices go to the window's OnMember handlers. The
 * keep-instead button is the exception: it runs a command taken from the data context of the
 * nearest enclosing ItemsControl. Because bindings resolve late, one built tile can be reused for
 * any member object placed in its DataContext.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Tordavan.App.Localization;
using IconControl = Tordavan.App.Controls.Icon;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    // ── member tile ──────────────────────────────────────────────────

    /// <summary>
    /// The board's card for one member: thumbnail with its badges, the
    /// member's details, and a footer row with the selection box, the
    /// favorite star and the keep-this-instead button. Right-click opens
    /// the member's triage menu.
    /// </summary>
    private Control BuildMemberTile()
    {
        // The fixed 288 width and the right and bottom margins of 14 set the tile's footprint, so
        // several tiles can sit side by side with even gaps on the board.
        var tile = new Border
        {
            Width = 288,
            Margin = new Thickness(0, 0, 14, 14),
            Classes = { "tile" },
            Cursor = new Cursor(StandardCursorType.Hand),
            [ToolTip.TipProperty] = Loc.Text("ClickShowsDetails"),
        };
        // BindClass adds the class while the bound value is true and removes it when it turns
        // false, so styles that select on these classes restyle the tile as the member's state
        // changes.
        tile.BindClass("tileKeeper", new Binding("IsKeeper"), null!);
        tile.BindClass("tileRemoved", new Binding("IsRemoved"), null!);
        tile.BindClass("tileInspected", new Binding("IsInspected"), null!);
        // The handler is attached without handledEventsToo, so a press reaches it only if no child
        // control has already marked the press handled.
        tile.PointerPressed += OnInspectMember;
        // A double click raises its pointer presses before DoubleTapped, so OnInspectMember runs
        // ahead of OnMemberOpenLarge for the same gesture.
        tile.DoubleTapped += OnMemberOpenLarge;

        // The remove and unmark items share one toggling handler. The CanMarkForRemoval and
        // CanUnmark bindings decide which of the two labels the menu offers for the current state.
        var triageRemove = new MenuItem
        {
            Header = Loc.Text("TriageRemove"),
            [!Visual.IsVisibleProperty] = new Binding("CanMarkForRemoval"),
            Icon = ResourceIcon("IconTrash2"),
        };
        triageRemove.Click += OnMemberToggleRemoval;

        var unmark = new MenuItem
        {
            Header = Loc.Text("Unmark"),
            [!Visual.IsVisibleProperty] = new Binding("CanUnmark"),
            Icon = ResourceIcon("IconSquareSlash"),
        };
        // Both items are wired to one handler, so that handler, not the menu item that was
        // clicked, must decide whether to mark or unmark.
        unmark.Click += OnMemberToggleRemoval;

        // Restore appears only on removed members, which leaves the remove and unmark items to the
        // visibility bindings of members that are still present.
        var restore = new MenuItem
        {
            Header = Loc.Text("Restore"),
            [!Visual.IsVisibleProperty] = new Binding("IsRemoved"),
            Icon = ResourceIcon("IconUndo2"),
        };
        restore.Click += OnMemberRestore;

        // The footer's crown button shares the CanMakeKeeper binding, but it runs the list's
        // command, whereas this item calls a window handler.
        var makeKeeper = new MenuItem
        {
            Header = Loc.Text("MakeKeeper"),
            [!Visual.IsVisibleProperty] = new Binding("CanMakeKeeper"),
            Icon = ResourceIcon("IconCrown"),
        };
        makeKeeper.Click += OnMemberMakeKeeper;

        // The header is bound rather than localized here, so the member object supplies the label
        // that fits its current favorite state; the footer star reuses the same text for its
        // tooltip.
        var favorite = new MenuItem
        {
            [!MenuItem.HeaderProperty] = new Binding("FavoriteMenuHeader"),
            [!Visual.IsVisibleProperty] = new Binding("IsPresent"),
            Icon = ResourceIcon("IconStar"),
        };
        favorite.Click += OnMemberToggleFavorite;

        var compare = new MenuItem
        {
            [!MenuItem.HeaderProperty] = new Binding("CompareMenuHeader"),
            [!Visual.IsVisibleProperty] = new Binding("IsPresent"),
            Icon = ResourceIcon("IconColumns2"),
        };
        compare.Click += OnMemberCompare;

        // Reveal has no icon and, like compare and favorite, is hidden unless IsPresent is true.
        var reveal = new MenuItem
        {
            Header = Loc.Text("RevealInFileManager"),
            [!Visual.IsVisibleProperty] = new Binding("IsPresent"),
        };
        reveal.Click += OnMemberReveal;

        // Copy path has no visibility binding, so it stays in the menu whatever the member's
        // state.
        var copyPath = new MenuItem
        {
            Header = Loc.Text("CopyPath"),
            Icon = ResourceIcon("IconCopy"),
        };
        copyPath.Click += OnMemberCopyPath;

        // The first separator shares the IsPresent binding with the favorite and compare items
        // around it. The second one is unconditional and always divides reveal and copy path from
        // the rest.
        tile.ContextFlyout = new MenuFlyout
        {
            Items =
            {
                triageRemove,
                unmark,
                restore,
                makeKeeper,
                favorite,
                new Separator
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsPresent"),
                },
                compare,
                new Separator(),
                reveal,
                copyPath,
            },
        };

        // Thumbnail and its corner badges.
        var keeperBadge = new Border
        {
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2, 6, 2),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanKeeper"),
            [!Visual.IsVisibleProperty] = new Binding("IsKeeper"),
            Child = new TextBlock
            {
                Text = Loc.Text("BadgeBestShot"),
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                LetterSpacing = 0.8,
                Foreground = new ImmutableSolidColorBrush(0xFF0A1A12),
            },
        };

        // The badge uses a fixed dark foreground so the star stays readable on the TordavanWarn
        // fill.
        var favoriteIcon = ResourceIcon("IconStar");
        favoriteIcon.Width = 12;
        favoriteIcon.Height = 12;
        favoriteIcon.Foreground = new ImmutableSolidColorBrush(0xFF1B1405);
        // The badges sit in separate corners of the thumbnail, each 8 inset: keeper top-left,
        // favorite top-right, removed bottom-left and the view-large button bottom-right. This
        // keeps them from covering each other when several apply at once.
        var favoriteBadge = new Border
        {
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 3, 5, 3),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanWarn"),
            [!Visual.IsVisibleProperty] = new Binding("IsFavorite"),
            [ToolTip.TipProperty] = Loc.Text("FavoriteTip"),
            Child = favoriteIcon,
        };

        // The icon's foreground follows the TordavanTextMuted resource, so it changes when the
        // theme resources change.
        var removedIcon = ResourceIcon("IconTrash2");
        removedIcon.Width = 12;
        removedIcon.Height = 12;
        removedIcon[!TemplatedControl.ForegroundProperty] =
            new DynamicResourceExtension("TordavanTextMuted");
        // Unlike the other badges, this one carries text from RemovedText next to its icon.
        var removedBadge = new Border
        {
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 3, 6, 3),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanPanelHead"),
            [!Visual.IsVisibleProperty] = new Binding("IsRemoved"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    removedIcon,
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("RemovedText"),
                        FontSize = 10,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanTextMuted"),
                    },
                },
            },
        };

        // Each call to ResourceIcon yields a new control. That matters because a control can have
        // only one parent, and the star and crown shapes each appear more than once on a tile.
        var viewLargeIcon = ResourceIcon("IconMaximize2");
        viewLargeIcon.Width = 14;
        viewLargeIcon.Height = 14;
        // The button shows only an icon, so the automation name gives assistive tools the same
        // localized text as the tooltip.
        var viewLarge = new Button
        {
            Classes = { "iconTool" },
            Margin = new Thickness(8),
            Padding = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            [!Visual.IsVisibleProperty] = new Binding("IsPresent"),
            [ToolTip.TipProperty] = Loc.Text("ViewLargeTip"),
            [AutomationProperties.NameProperty] = Loc.Text("ViewLargeTip"),
            Content = viewLargeIcon,
        };
        // A Button marks a left press as handled, so clicking this button opens the large view
        // without also triggering the tile's inspect handler.
        viewLarge.Click += OnMemberViewLarge;

        // The inner Panel stacks all its children in one cell, and later children draw on top. The
        // badges and the button therefore overlay the image, and the hint text shows centered only
        // while Thumbnail is null, through ObjectConverters.IsNull.
        var thumbnail = new Border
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
                        // Uniform stretch keeps the picture's aspect ratio inside the 210-high
                        // area, and the rest is filled by the TordavanImageBack background.
                        [!Image.SourceProperty] = new Binding("Thumbnail"),
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(1),
                        [!Visual.OpacityProperty] = new Binding("ContentOpacity"),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ThumbnailHint"),
                        Classes = { "faint" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!ToolTip.TipProperty] = new Binding("ThumbnailHintTip"),
                        [!Visual.IsVisibleProperty] = new Binding("Thumbnail")
                        {
                            Converter = ObjectConverters.IsNull,
                        },
                    },
                    keeperBadge,
                    favoriteBadge,
                    removedBadge,
                    viewLarge,
                },
            },
        };

        // The member's details.
        var details = new StackPanel
        {
            Margin = new Thickness(12, 10, 12, 10),
            Spacing = 4,
            [!Visual.OpacityProperty] = new Binding("ContentOpacity"),
            Children =
            {
                new TextBlock
                {
                    // Long names are cut with an ellipsis to fit the fixed width, while the
                    // tooltip still gives the full path.
                    [!TextBlock.TextProperty] = new Binding("FileName"),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!ToolTip.TipProperty] = new Binding("FullPath"),
                },
                new TextBlock
                {
                    Classes = { "mono", "muted" },
                    Inlines =
                    {
                        new Run { [!Run.TextProperty] = new Binding("DimensionText") },
                        " ",
                        new Run { Text = "  ·  " },
                        " ",
                        new Run { [!Run.TextProperty] = new Binding("SizeText") },
                    },
                },
                new TextBlock
                {
                    Classes = { "faint" },
                    [!TextBlock.TextProperty] = new Binding("TakenText"),
                },
                new TextBlock
                {
                    Classes = { "faint" },
                    [!TextBlock.TextProperty] = new Binding("PartnerText"),
                    [!Visual.IsVisibleProperty] = new Binding("HasPartner"),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanAccent"),
                },
                new TextBlock
                {
                    Classes = { "faint" },
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding("Explanation"),
                },
            },
        };

        // Footer row: selection, favorite star, keep-this-instead.
        var starIcon = ResourceIcon("IconStar");
        starIcon.Width = 14;
        starIcon.Height = 14;
        // The star sits in footer column 1 and shows while IsPresent is true; its tooltip and
        // automation name follow FavoriteMenuHeader, so they change with the favorite state.
        var star = new Button
        {
            [Grid.ColumnProperty] = 1,
            Padding = new Thickness(4),
            Classes = { "iconOnly" },
            [!Visual.IsVisibleProperty] = new Binding("IsPresent"),
            [!ToolTip.TipProperty] = new Binding("FavoriteMenuHeader"),
            [!AutomationProperties.NameProperty] = new Binding("FavoriteMenuHeader"),
            Content = starIcon,
        };
        // The starOn class tracks IsFavorite, so styles can mark a favorite's star differently
        // from the plain one.
        star.BindClass("starOn", new Binding("IsFavorite"), null!);
        // The footer star and the favorite menu item run the same handler, so both paths toggle
        // the favorite the same way.
        star.Click += OnMemberToggleFavorite;

        var crownIcon = ResourceIcon("IconCrown");
        crownIcon.Width = 14;
        crownIcon.Height = 14;
        // The tile's own DataContext is the member, so the command is looked up on the DataContext
        // of the nearest ancestor ItemsControl, and the empty binding passes the member itself as
        // the parameter. Outside an ItemsControl the command binding finds nothing and the button
        // has no command.
        var keepInstead = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "iconOnly" },
            Padding = new Thickness(4),
            [ToolTip.TipProperty] = Loc.Text("KeepThisInstead"),
            [!Visual.IsVisibleProperty] = new Binding("CanMakeKeeper"),
            [!Button.CommandProperty] = new Binding("DataContext.KeepInsteadCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            },
            [!Button.CommandParameterProperty] = new Binding(),
            [AutomationProperties.NameProperty] = Loc.Text("KeepThisInstead"),
            Content = crownIcon,
        };

        // Column 0 stretches while columns 1 and 2 size to their buttons. A hidden button measures
        // as zero, so its Auto column collapses.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(12, 8, 12, 8),
            Children =
            {
                new CheckBox
                {
                    // Four controls share column 0 and overlap. Only their visibility bindings
                    // (CanDecide, IsKeeper, ShowsSelectionLabel, IsRemoved) keep them from drawing
                    // on top of each other. IsChecked binds two-way by default, so ticking the box
                    // writes IsSelected back to the member.
                    [Grid.ColumnProperty] = 0,
                    [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected"),
                    [!Visual.IsVisibleProperty] = new Binding("CanDecide"),
                    Content = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("StatusText"),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 0,
                    Text = Loc.Text("CompareStays"),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanKeeper"),
                    [!Visual.IsVisibleProperty] = new Binding("IsKeeper"),
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 0,
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanKeeper"),
                    [!Visual.IsVisibleProperty] = new Binding("ShowsSelectionLabel"),
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 0,
                    [!TextBlock.TextProperty] = new Binding("RemovedText"),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanTextMuted"),
                    [!Visual.IsVisibleProperty] = new Binding("IsRemoved"),
                },
                star,
                keepInstead,
            },
        };

        // The order here is the top-to-bottom layout: thumbnail, details, a 1-high divider line,
        // then the footer.
        tile.Child = new StackPanel
        {
            Children =
            {
                thumbnail,
                details,
                new Border
                {
                    Height = 1,
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanSurfaceAlt"),
                },
                footer,
            },
        };
        return tile;
    }

    /// <summary>An icon drawing the window's geometry resource of this key.</summary>
    private IconControl ResourceIcon(string key)
    {
        var icon = new IconControl();
        // The geometry is looked up once and stored as a plain value, not through a
        // DynamicResourceExtension, so later changes to that resource do not reach icons already
        // built.
        icon[IconControl.DataProperty] = this.FindResource(key);
        return icon;
    }
}
