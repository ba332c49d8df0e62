/*
 * Builds one row of the main window's group list: a padded Border whose tooltip, icons, texts and
 * visibility come from bindings on the row's data context, plus a right-click menu whose items
 * call MainWindow handlers. Build_8 creates each control, pushes it onto the shared context's
 * parent stack while its markup extensions are resolved, then pops it again. As a result,
 * localized text and resources are looked up from the element currently being filled. For each
 * extension, the target property is set on the context just before ProvideValue and cleared right
 * after. Each control sits inside a BeginInit/EndInit pair, and the Border is ended only after the
 * whole tree below it is complete.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using Tordavan.App.Localization;
using IconControl = Tordavan.App.Controls.Icon;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_6
    {
        /// <summary>
        /// Takes the host's service provider and returns the finished Border typed as object. Each
        /// call creates a new set of controls, bindings and handlers, and nothing is kept between
        /// calls.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            // The context holds the parent stack, the root object whose handler methods are wired
            // below, and the target-property slot that every markup extension reads.
            var context = CreateContext(serviceProvider);
            // The Border is registered as the intermediate root before any property is set, so
            // extensions evaluated during its own setup already see it as the object under
            // construction.
            context.IntermediateRoot = new Border();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            // The Border is cast back to its real type so its properties can be set directly.
            var row = (Border)root;
            // The Border stays at the bottom of the parent stack until the final PopParent before
            // its EndInit.
            context.PushParent(row);
            // The groupRow class lets styles select these rows.
            row.Classes.Add("groupRow");
            // A non-null background makes the whole padded area hit-testable. Right-clicks
            // anywhere in the row, not just on text or icons, therefore reach the context flyout.
            row.Background = new ImmutableSolidColorBrush(16777215u);
            // Padding is 12 left and right and 8 top and bottom. In a 400-pixel-wide row, the grid
            // inside gets 376 pixels.
            row.Padding = new Thickness(12d, 8d, 12d, 8d);
            row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            // The tooltip comes from a one-step compiled binding path. Its accessor relies on
            // INotifyPropertyChanged, so the tooltip follows change notifications from the source.
            var tipBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.cex(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // ToolTip.TipProperty is named as the target so the binding can shape its value for
            // it. The slot is reset right after so the next extension does not inherit a stale
            // target.
            context.ProvideTargetProperty = ToolTip.TipProperty;
            var tipValue = tipBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgv(row, tipValue);

            // The flyout is pushed as the current parent without its own BeginInit/EndInit pair,
            // and it is attached to the row only after all its items are built.
            var flyout = new MenuFlyout();
            context.PushParent(flyout);

            // Each menu item follows the same order: create, BeginInit, add to the flyout, push,
            // resolve the localized header, attach the click handler, build the icon, pop,
            // EndInit. The order of the Items.Add calls is the on-screen order of the menu.
            var triageItem = new MenuItem();
            ((ISupportInitialize)triageItem).BeginInit();
            flyout.Items.Add(triageItem);
            context.PushParent(triageItem);
            // TextExtension takes a localization key. It is resolved with the menu item as current
            // parent and HeaderProperty as target.
            var triageHeader = new TextExtension("TriageThisGroup");
            context.ProvideTargetProperty = HeaderedSelectingItemsControl.HeaderProperty;
            object triageHeaderValue = triageHeader.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgx(triageItem, triageHeaderValue);
            // Clicks go to MainWindow's OnTriageGroup, reached through the context's RootObject.
            // Direct plus Bubble with handledEventsToo false means the handler is skipped once
            // something earlier has marked the click handled.
            triageItem.AddHandler(MenuItem.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnTriageGroup), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            var triageIcon = new IconControl();
            ((ISupportInitialize)triageIcon).BeginInit();
            // The icon is assigned to MenuItem.Icon before being pushed, so its resource lookup
            // runs with the icon as the current parent.
            triageItem.Icon = triageIcon;
            context.PushParent(triageIcon);
            // StaticResource resolves the icon data once, during this build. Later changes to that
            // resource key do not reach this icon, unlike the DynamicResource brushes further
            // down.
            var triageIconData = new StaticResourceExtension("IconLayers2");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object triageIconValue = triageIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(triageIcon, triageIconValue);
            // Pops happen in reverse order of pushes: icon first, then item. An unbalanced pop
            // would make later extensions resolve against the wrong parent.
            context.PopParent();
            ((ISupportInitialize)triageIcon).EndInit();
            context.PopParent();
            ((ISupportInitialize)triageItem).EndInit();

            var duelItem = new MenuItem();
            ((ISupportInitialize)duelItem).BeginInit();
            flyout.Items.Add(duelItem);
            context.PushParent(duelItem);
            var duelHeader = new TextExtension("DuelThisGroup");
            context.ProvideTargetProperty = HeaderedSelectingItemsControl.HeaderProperty;
            object duelHeaderValue = duelHeader.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgx(duelItem, duelHeaderValue);
            // This uses the same pattern as the triage item, with clicks routed to OnDuelGroup.
            duelItem.AddHandler(MenuItem.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnDuelGroup), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            var duelIcon = new IconControl();
            ((ISupportInitialize)duelIcon).BeginInit();
            duelItem.Icon = duelIcon;
            context.PushParent(duelIcon);
            var duelIconData = new StaticResourceExtension("IconColumns2");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object duelIconValue = duelIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(duelIcon, duelIconValue);
            context.PopParent();
            ((ISupportInitialize)duelIcon).EndInit();
            context.PopParent();
            ((ISupportInitialize)duelItem).EndInit();

            var compareItem = new MenuItem();
            ((ISupportInitialize)compareItem).BeginInit();
            flyout.Items.Add(compareItem);
            context.PushParent(compareItem);
            var compareHeader = new TextExtension("Compare");
            context.ProvideTargetProperty = HeaderedSelectingItemsControl.HeaderProperty;
            object compareHeaderValue = compareHeader.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgx(compareItem, compareHeaderValue);
            // The header uses the plain Compare key, and clicks are routed to
            // OnCompareGroupFromMenu.
            compareItem.AddHandler(MenuItem.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnCompareGroupFromMenu), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            var compareIcon = new IconControl();
            ((ISupportInitialize)compareIcon).BeginInit();
            compareItem.Icon = compareIcon;
            context.PushParent(compareIcon);
            var compareIconData = new StaticResourceExtension("IconColumns2");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object compareIconValue = compareIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(compareIcon, compareIconValue);
            context.PopParent();
            ((ISupportInitialize)compareIcon).EndInit();
            context.PopParent();
            ((ISupportInitialize)compareItem).EndInit();

            // The separator sets the first three actions apart from the report action. Nothing on
            // it is resolved through the context, so it is never pushed as a parent.
            var firstSeparator = new Separator();
            ((ISupportInitialize)firstSeparator).BeginInit();
            flyout.Items.Add(firstSeparator);
            ((ISupportInitialize)firstSeparator).EndInit();

            var reportItem = new MenuItem();
            ((ISupportInitialize)reportItem).BeginInit();
            flyout.Items.Add(reportItem);
            context.PushParent(reportItem);
            var reportHeader = new TextExtension("ReportThisGroup");
            context.ProvideTargetProperty = HeaderedSelectingItemsControl.HeaderProperty;
            object reportHeaderValue = reportHeader.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgx(reportItem, reportHeaderValue);
            // Report clicks are routed to OnReportGroup.
            reportItem.AddHandler(MenuItem.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnReportGroup), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            var reportIcon = new IconControl();
            ((ISupportInitialize)reportIcon).BeginInit();
            reportItem.Icon = reportIcon;
            context.PushParent(reportIcon);
            var reportIconData = new StaticResourceExtension("IconScanSearch");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object reportIconValue = reportIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(reportIcon, reportIconValue);
            context.PopParent();
            ((ISupportInitialize)reportIcon).EndInit();
            context.PopParent();
            ((ISupportInitialize)reportItem).EndInit();

            var secondSeparator = new Separator();
            ((ISupportInitialize)secondSeparator).BeginInit();
            // The second separator groups the last two marking actions below the report item.
            flyout.Items.Add(secondSeparator);
            ((ISupportInitialize)secondSeparator).EndInit();

            var markItem = new MenuItem();
            ((ISupportInitialize)markItem).BeginInit();
            flyout.Items.Add(markItem);
            context.PushParent(markItem);
            var markHeader = new TextExtension("SelectAllButBestHere");
            context.ProvideTargetProperty = HeaderedSelectingItemsControl.HeaderProperty;
            object markHeaderValue = markHeader.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgx(markItem, markHeaderValue);
            // Clicks on the SelectAllButBestHere item are routed to OnMarkGroup.
            markItem.AddHandler(MenuItem.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnMarkGroup), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            var markIcon = new IconControl();
            ((ISupportInitialize)markIcon).BeginInit();
            markItem.Icon = markIcon;
            context.PushParent(markIcon);
            var markIconData = new StaticResourceExtension("IconListChecks");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object markIconValue = markIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(markIcon, markIconValue);
            context.PopParent();
            ((ISupportInitialize)markIcon).EndInit();
            context.PopParent();
            ((ISupportInitialize)markItem).EndInit();

            var unmarkItem = new MenuItem();
            ((ISupportInitialize)unmarkItem).BeginInit();
            flyout.Items.Add(unmarkItem);
            context.PushParent(unmarkItem);
            var unmarkHeader = new TextExtension("LeaveGroupAlone");
            context.ProvideTargetProperty = HeaderedSelectingItemsControl.HeaderProperty;
            object unmarkHeaderValue = unmarkHeader.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgx(unmarkItem, unmarkHeaderValue);
            // Clicks on the LeaveGroupAlone item are routed to OnUnmarkGroup.
            unmarkItem.AddHandler(MenuItem.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnUnmarkGroup), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            var unmarkIcon = new IconControl();
            ((ISupportInitialize)unmarkIcon).BeginInit();
            unmarkItem.Icon = unmarkIcon;
            context.PushParent(unmarkIcon);
            var unmarkIconData = new StaticResourceExtension("IconSquareSlash");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object unmarkIconValue = unmarkIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(unmarkIcon, unmarkIconValue);
            context.PopParent();
            ((ISupportInitialize)unmarkIcon).EndInit();
            context.PopParent();
            ((ISupportInitialize)unmarkItem).EndInit();

            // Popping the flyout leaves the Border as the current parent again before the grid is
            // built.
            context.PopParent();
            // The finished menu becomes the row's context flyout, opened by the platform's context
            // gesture on any part of the row.
            row.ContextFlyout = flyout;

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            // The grid is the Border's only child and holds every visible part of the row.
            row.Child = grid;
            context.PushParent(grid);
            var columns = new ColumnDefinitions();
            columns.Capacity = 3;
            // Columns are Auto, Star, Auto: the outer columns take their content's width and the
            // middle takes what remains. For example, with 376 pixels, a 40-pixel kind column and
            // a 30-pixel count column, the title gets 306.
            columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;
            var rows = new RowDefinitions();
            rows.Capacity = 2;
            // There are two Auto rows, each as tall as its content: the first holds title and
            // count, the second the detail line.
            rows.Add(new RowDefinition(new GridLength(0d, GridUnitType.Auto)));
            rows.Add(new RowDefinition(new GridLength(0d, GridUnitType.Auto)));
            grid.RowDefinitions = rows;

            // A plain Panel layers its children on top of one another. The three kind icons
            // therefore share one slot, and their IsVisible bindings decide which are drawn. Any
            // that are visible at once overlap.
            var kindPanel = new Panel();
            ((ISupportInitialize)kindPanel).BeginInit();
            grid.Children.Add(kindPanel);
            context.PushParent(kindPanel);
            Grid.SetRow(kindPanel, 0);
            // Spanning both rows, together with center vertical alignment, keeps the icon centered
            // against the two text lines rather than the first only.
            Grid.SetRowSpan(kindPanel, 2);
            Grid.SetColumn(kindPanel, 0);
            // The 11-pixel right margin is the gap between the kind icon and the title.
            kindPanel.Margin = new Thickness(0d, 0d, 11d, 0d);
            kindPanel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            var copyIcon = new IconControl();
            ((ISupportInitialize)copyIcon).BeginInit();
            kindPanel.Children.Add(copyIcon);
            context.PushParent(copyIcon);
            // The kind class marks all three icons for shared styling.
            copyIcon.Classes.Add("kind");
            var copyIconData = new StaticResourceExtension("IconCopy");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object copyIconValue = copyIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(copyIcon, copyIconValue);
            // IsVisible uses Bind rather than a one-time set, so the icon appears or disappears as
            // the bound source property changes.
            var copyVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.cez(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            var copyVisibleValue = copyVisibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(copyIcon, Visual.IsVisibleProperty, copyVisibleValue, null);
            context.PopParent();
            ((ISupportInitialize)copyIcon).EndInit();

            var imagesIcon = new IconControl();
            ((ISupportInitialize)imagesIcon).BeginInit();
            kindPanel.Children.Add(imagesIcon);
            context.PushParent(imagesIcon);
            imagesIcon.Classes.Add("kind");
            var imagesIconData = new StaticResourceExtension("IconImages");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object imagesIconValue = imagesIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(imagesIcon, imagesIconValue);
            var imagesVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.cfb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            var imagesVisibleValue = imagesVisibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(imagesIcon, Visual.IsVisibleProperty, imagesVisibleValue, null);
            context.PopParent();
            ((ISupportInitialize)imagesIcon).EndInit();

            var judgementIcon = new IconControl();
            ((ISupportInitialize)judgementIcon).BeginInit();
            kindPanel.Children.Add(judgementIcon);
            context.PushParent(judgementIcon);
            judgementIcon.Classes.Add("kind");
            // The extra kindJudgement class lets styles treat this icon apart from the other two
            // kind icons.
            judgementIcon.Classes.Add("kindJudgement");
            var judgementIconData = new StaticResourceExtension("IconLayers");
            context.ProvideTargetProperty = IconControl.DataProperty;
            object judgementIconValue = judgementIconData.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgu(judgementIcon, judgementIconValue);
            var judgementVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.cfd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            var judgementVisibleValue = judgementVisibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(judgementIcon, Visual.IsVisibleProperty, judgementVisibleValue, null);
            context.PopParent();
            ((ISupportInitialize)judgementIcon).EndInit();

            context.PopParent();
            ((ISupportInitialize)kindPanel).EndInit();

            var titleText = new TextBlock();
            ((ISupportInitialize)titleText).BeginInit();
            grid.Children.Add(titleText);
            context.PushParent(titleText);
            Grid.SetRow(titleText, 0);
            Grid.SetColumn(titleText, 1);
            // The title text is bound to its source property through the same single-step
            // INotifyPropertyChanged path pattern as the tooltip.
            var titleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.cff(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            var titleValue = titleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(titleText, TextBlock.TextProperty, titleValue, null);
            titleText.FontSize = 12d;
            // The title sits in the Star column, so a long title is cut with a character ellipsis
            // instead of pushing the count out of its Auto column.
            titleText.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)titleText).EndInit();

            var countText = new TextBlock();
            ((ISupportInitialize)countText).BeginInit();
            grid.Children.Add(countText);
            context.PushParent(countText);
            Grid.SetRow(countText, 0);
            Grid.SetColumn(countText, 2);
            // The count sits in the right Auto column of the first row, so it always gets its full
            // width before the title is sized.
            var countBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.cfh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            var countValue = countBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(countText, TextBlock.TextProperty, countValue, null);
            countText.Classes.Add("mono");
            countText.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            // The 8-pixel left margin keeps the count clear of the title's ellipsis.
            countText.Margin = new Thickness(8d, 0d, 0d, 0d);
            // DynamicResource keeps the foreground tied to the TordavanAccent key. Replacing that
            // resource, as a theme switch does, recolors the count without rebuilding the row.
            var accentBrush = new DynamicResourceExtension("TordavanAccent");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            var accentValue = accentBrush.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(countText, TextBlock.ForegroundProperty, accentValue, null);
            context.PopParent();
            ((ISupportInitialize)countText).EndInit();

            // The detail line sits in the second row and spans the title and count columns, so it
            // can run under the count.
            var detailPanel = new StackPanel();
            ((ISupportInitialize)detailPanel).BeginInit();
            grid.Children.Add(detailPanel);
            context.PushParent(detailPanel);
            Grid.SetRow(detailPanel, 1);
            Grid.SetColumn(detailPanel, 1);
            Grid.SetColumnSpan(detailPanel, 2);
            detailPanel.Orientation = Avalonia.Layout.Orientation.Horizontal;
            // Seven pixels of spacing separate the detail text from the badge.
            detailPanel.Spacing = 7d;

            var detailText = new TextBlock();
            ((ISupportInitialize)detailText).BeginInit();
            detailPanel.Children.Add(detailText);
            context.PushParent(detailText);
            detailText.Classes.Add("faint");
            // The faint detail text is bound through its own single-step compiled path.
            var detailBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.cfj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            var detailValue = detailBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(detailText, TextBlock.TextProperty, detailValue, null);
            context.PopParent();
            ((ISupportInitialize)detailText).EndInit();

            var volumesBadge = new TextBlock();
            ((ISupportInitialize)volumesBadge).BeginInit();
            detailPanel.Children.Add(volumesBadge);
            context.PushParent(volumesBadge);
            volumesBadge.Classes.Add("faint");
            // The badge text is a fixed localized string, not bound; only its visibility depends
            // on the data context.
            var volumesText = new TextExtension("VolumesBadge");
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object volumesTextValue = volumesText.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dgq(volumesBadge, volumesTextValue);
            // The warning brush is also looked up dynamically, so theme changes recolor the badge.
            var warnBrush = new DynamicResourceExtension("TordavanWarn");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            var warnValue = warnBrush.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(volumesBadge, TextBlock.ForegroundProperty, warnValue, null);
            // This binding alone decides whether the badge is shown for a given group.
            var volumesVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.cfl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            var volumesVisibleValue = volumesVisibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(volumesBadge, Visual.IsVisibleProperty, volumesVisibleValue, null);
            context.PopParent();
            ((ISupportInitialize)volumesBadge).EndInit();

            // Pops the detail panel, then the grid, and finally the Border, unwinding the parent
            // stack in reverse order of pushes.
            context.PopParent();
            ((ISupportInitialize)detailPanel).EndInit();

            context.PopParent();
            ((ISupportInitialize)grid).EndInit();

            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            // The root is returned only after its EndInit, so the caller receives a fully
            // initialized row.
            return root;
        }
    }
}
