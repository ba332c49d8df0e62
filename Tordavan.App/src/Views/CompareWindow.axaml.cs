/*
 * Shows a group of shots side by side for comparison, with each pane built in code by a data
 * template so that every ComparePaneViewModel in PanesHost gets its own image, details and
 * actions. The window's CompareViewModel is the hub. Opening it subscribes the view model to
 * language changes, loads the group's thumbnails and then runs the view model's own load. Closing
 * it unsubscribes and disposes that view model. Each pane's zoom and centre bind two-way to that
 * one view model, so panning or zooming one pane moves them all. Keys tunnel through the window to
 * cycle, toggle, promote or close.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Tordavan.App.Controls;
using Tordavan.App.Localization;
using Tordavan.App.ViewModels;
using Tordavan.Core.Localization;
using IconControl = Tordavan.App.Controls.Icon;

namespace Tordavan.App.Views;

public partial class CompareWindow : Window
{
    public CompareWindow()
    {
        InitializeComponent();
        // Tunnel, so the arrows reach the window before a focused button's focus navigation takes them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // Both template arguments are ignored, so each realised item gets a fresh set of controls.
        // The item's DataContext is its pane view model, so plain paths such as "Image" or
        // "Member.FileName" resolve against the pane.
        PanesHost.ItemTemplate = new FuncDataTemplate<ComparePaneViewModel>((_, _) => BuildComparePane());
        Opened += async (_, _) =>
        {
            if (DataContext is not CompareViewModel vm) return;
            // The subscription comes before the awaits so that a language switch while images are
            // still loading refreshes the text.
            AppLanguage.Changed += vm.RefreshText;
            // Thumbnails are awaited before LoadAsync starts, so panes have something to show
            // before the detail load runs.
            await vm.Group.LoadThumbnailsAsync(ThumbnailEdge);
            await vm.LoadAsync();
        };
        Closed += (_, _) =>
        {
            if (DataContext is not CompareViewModel vm) return;
            // The same vm instance is unsubscribed before it is disposed, so the static event does
            // not keep a disposed view model alive.
            AppLanguage.Changed -= vm.RefreshText;
            vm.Dispose();
        };
    }

    /// <summary>Long edge of the filmstrip's thumbnails, which are also the panes' first previews.</summary>
    private const int ThumbnailEdge = 320;

    /// <summary>The panes share the host's width; detail is decoded for one pane's long edge.</summary>
    private void OnPanesSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Width is split evenly among the panes and the larger of that share and the full height
        // is used. For example, 1600×900 with two panes gives Max(800, 900) = 900. With no panes,
        // Max(1, 0) divides by 1 instead of 0.
        if (DataContext is CompareViewModel vm)
            vm.ViewportLongEdge = Math.Max(e.NewSize.Width / Math.Max(1, vm.Panes.Count), e.NewSize.Height);
    }

    private void OnKeyDown(object? _, KeyEventArgs e)
    {
        // With no CompareViewModel, every key passes through unhandled. Keys not listed below also
        // pass through and keep their normal behaviour.
        if (DataContext is not CompareViewModel vm) return;
        switch (e.Key)
        {
            case Key.Escape: Close(); e.Handled = true; break;
            // -1 steps backwards and 1 steps forwards through the shots.
            case Key.Left: vm.CycleCommand.Execute(-1); e.Handled = true; break;
            case Key.Right: vm.CycleCommand.Execute(1); e.Handled = true; break;
            // T and Space act on the last pane, the one the arrows cycle (the challenger in a duel).
            case Key.T: vm.TogglePaneCommand.Execute(vm.Panes.LastOrDefault()?.Member); e.Handled = true; break;
            // Space promotes through the window's view model command, while the pane button sends
            // its own Member to Group.MakeKeeperCommand.
            case Key.Space:
                // With no panes, LastOrDefault yields null and the group command receives a null
                // parameter.
                if (vm.IsDuel) vm.PromoteChallengerCommand.Execute(null);
                else vm.Group.MakeKeeperCommand.Execute(vm.Panes.LastOrDefault()?.Member);
                e.Handled = true;
                break;
        }
    }

    // one compared shot: the synchronised image on top, its details and actions below
    private Control BuildComparePane()
    {
        // The one-pixel right margin leaves a thin seam between neighbouring panes. The image row
        // takes all the height the footer does not need.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(0, 0, 1, 0) };

        var imageSlot = new Border();
        Grid.SetRow(imageSlot, 0);
        imageSlot.Classes.Add("paneSlot");
        BindSlotClasses(imageSlot);
        // A resource observable keeps the background following the resource if it changes, for
        // example on a theme switch.
        imageSlot.Bind(Border.BackgroundProperty, imageSlot.GetResourceObservable("TordavanImageBack"));
        var imagePanel = new Panel();
        imageSlot.Child = imagePanel;

        var image = new SyncImageView();
        image.Bind(SyncImageView.SourceProperty, new Binding("Image"));
        image.Bind(SyncImageView.NativeWidthProperty, new Binding("NativeWidth"));
        image.Bind(SyncImageView.NativeHeightProperty, new Binding("NativeHeight"));
        // These four window bindings are two-way. A pane's own pan or zoom is written back to the
        // shared view model and then read by every other pane.
        image.Bind(SyncImageView.MagnificationProperty, WindowBinding("Magnification", BindingMode.TwoWay));
        image.Bind(SyncImageView.CenterXProperty, WindowBinding("CenterX", BindingMode.TwoWay));
        image.Bind(SyncImageView.CenterYProperty, WindowBinding("CenterY", BindingMode.TwoWay));
        image.Bind(SyncImageView.IsFittedProperty, WindowBinding("IsFitted", BindingMode.TwoWay));
        imagePanel.Children.Add(image);

        var loading = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        SetLocalized(loading, TextBlock.TextProperty, "ImageLoading");
        loading.Classes.Add("faint");
        // The loading text sits over the image in the same Panel and shows only while this pane's
        // IsLoading is true.
        loading.Bind(IsVisibleProperty, new Binding("IsLoading"));
        imagePanel.Children.Add(loading);

        var badge = new Border
        {
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2, 6, 2)
        };
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("TordavanKeeper"));
        // The badge marks the keeper. It appears on every pane whose member is the keeper.
        badge.Bind(IsVisibleProperty, new Binding("Member.IsKeeper"));
        var badgeText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.8,
            Foreground = new ImmutableSolidColorBrush(0xFF0A1A12)
        };
        SetLocalized(badgeText, TextBlock.TextProperty, "BadgeBestShot");
        badge.Child = badgeText;
        imagePanel.Children.Add(badge);
        root.Children.Add(imageSlot);

        var footer = new Border { Padding = new Thickness(14, 10, 14, 10) };
        Grid.SetRow(footer, 1);
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable("TordavanSurface"));
        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        footer.Child = footerGrid;

        var info = new StackPanel { Spacing = 3 };
        Grid.SetColumn(info, 0);
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var chip = new Border();
        chip.Classes.Add("slotChip");
        BindSlotClasses(chip);
        var chipText = new TextBlock();
        chipText.Bind(TextBlock.TextProperty, new Binding("Member.ComparisonSlot"));
        chip.Child = chipText;
        titleRow.Children.Add(chip);
        var fileName = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        fileName.Bind(TextBlock.TextProperty, new Binding("Member.FileName"));
        fileName.Bind(ToolTip.TipProperty, new Binding("Member.FullPath"));
        titleRow.Children.Add(fileName);
        info.Children.Add(titleRow);

        var details = new TextBlock();
        details.Classes.Add("mono");
        details.Classes.Add("muted");
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        info.Children.Add(details);

        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        note.Classes.Add("faint");
        note.Bind(TextBlock.TextProperty, new Binding("Member.Explanation"));
        info.Children.Add(note);
        footerGrid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 1);

        var stays = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        SetLocalized(stays, TextBlock.TextProperty, "CompareStays");
        stays.Bind(TextBlock.ForegroundProperty, stays.GetResourceObservable("TordavanKeeper"));
        // stays and makeKeeper use opposite bindings ("Member.IsKeeper" and "!Member.IsKeeper"),
        // so exactly one of them shows for any member.
        stays.Bind(IsVisibleProperty, new Binding("Member.IsKeeper"));
        actions.Children.Add(stays);

        var makeKeeper = new Button();
        makeKeeper.Classes.Add("iconTool");
        makeKeeper.Bind(IsVisibleProperty, new Binding("!Member.IsKeeper"));
        SetLocalized(makeKeeper, ToolTip.TipProperty, "CompareMakeKeeper");
        // The command comes from the window's view model, while the parameter is this pane's own
        // member.
        makeKeeper.Bind(Button.CommandProperty, WindowBinding("Group.MakeKeeperCommand"));
        makeKeeper.Bind(Button.CommandParameterProperty, new Binding("Member"));
        SetLocalized(makeKeeper, AutomationProperties.NameProperty, "CompareMakeKeeper");
        var crown = new IconControl();
        crown.SetValue(IconControl.DataProperty, this.FindResource("IconCrown"));
        makeKeeper.Content = crown;
        actions.Children.Add(makeKeeper);

        var mark = new CheckBox();
        // The binding mode is left at the property default, which for IsChecked writes the user's
        // toggle back to Member.IsSelected.
        mark.Bind(ToggleButton.IsCheckedProperty, new Binding("Member.IsSelected"));
        // The keeper gets no mark box, so it cannot be marked from its own pane.
        mark.Bind(IsVisibleProperty, new Binding("!Member.IsKeeper"));
        var markText = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        markText.Bind(TextBlock.TextProperty, new Binding("Member.StatusText"));
        mark.Content = markText;
        actions.Children.Add(mark);
        footerGrid.Children.Add(actions);
        root.Children.Add(footer);

        return root;
    }

    /// <summary>
    /// Each slot class is on while its boolean is true. The pane background and the chip both call
    /// this, so they colour the same way for the same slot.
    /// </summary>
    private static void BindSlotClasses(StyledElement element)
    {
        element.BindClass("slot1", new Binding("Member.IsSlot1"), null!);
        element.BindClass("slot2", new Binding("Member.IsSlot2"), null!);
        element.BindClass("slot3", new Binding("Member.IsSlot3"), null!);
        element.BindClass("slot4", new Binding("Member.IsSlot4"), null!);
    }

    /// <summary>
    /// Pane controls carry the pane view model as DataContext. This binding climbs to the enclosing
    /// Window and reads from its DataContext instead. BindingMode.Default leaves each target
    /// property's default mode in place.
    /// </summary>
    private static Binding WindowBinding(string path, BindingMode mode = BindingMode.Default) =>
        new("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            Mode = mode
        };

    /// <summary>
    /// The localisation extension is resolved in code with no service provider. If it yields a
    /// binding, the target is bound to it and keeps following it. Any other value is set once as a
    /// fixed value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object? value = new TextExtension(key).ProvideValue(null!);
        if (value is IBinding binding) target.Bind(property, binding);
        else target.SetValue(property, value);
    }
}
