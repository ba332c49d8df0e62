/*
 * Builds the triage window entirely in code: a custom title bar with progress, zoom tools and
 * window buttons, over an image stage whose overlays bind to the DataContext and swap to a
 * finished card when IsFinished is true. Zoom key gestures route to DataContext commands through
 * bindings sourced on the window itself.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Tordavan.App.Controls;
using Tordavan.App.Localization;
using IconView = Tordavan.App.Controls.Icon;

namespace Tordavan.App.Views;

public partial class TriageWindow : Window
{
    /// <summary>
    /// Fields are assigned in InitializeComponent and registered in its NameScope, so lookups by
    /// name find the same instances; null! holds only until that method has run.
    /// </summary>
    private StackPanel WindowButtons = null!;
    private Button MaximizeButton = null!;
    /// <summary>
    /// Its path data comes from MaximizeGeometry.
    /// </summary>
    private Avalonia.Controls.Shapes.Path MaximizeGlyph = null!;
    /// <summary>
    /// Magnification, center and fitted state bind two-way, so pan and zoom done in the view flow
    /// back to the DataContext; transform and opacity changes ease over 240 ms.
    /// </summary>
    private SyncImageView Card = null!;

    /// <summary>
    /// Builds the whole window in code; the name scope is completed last, after every named control
    /// is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var value = new TextExtension(key).ProvideValue(null!);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        void AddKey(string gesture, string command)
        {
            var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
            keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + command) { Source = this });
            KeyBindings.Add(keyBinding);
        }

        IconView MakeIcon(string resourceKey)
        {
            var icon = new IconView();
            icon.SetValue(IconView.DataProperty, this.FindResource(resourceKey));
            return icon;
        }

        Button IconTool(string command, string tipKey, string nameKey, string iconKey)
        {
            var button = new Button { Classes = { "iconTool" } };
            button.Bind(Button.CommandProperty, new Binding(command));
            Localize(button, ToolTip.TipProperty, tipKey);
            Localize(button, AutomationProperties.NameProperty, nameKey);
            button.Content = MakeIcon(iconKey);
            return button;
        }

        Button ChromeButton(EventHandler<RoutedEventArgs> onClick, string key, Control glyph)
        {
            var button = new Button { Classes = { "chromeButton" } };
            button.Click += onClick;
            Localize(button, ToolTip.TipProperty, key);
            Localize(button, AutomationProperties.NameProperty, key);
            button.Content = glyph;
            return button;
        }

        Button RoundButton(string kind, EventHandler<RoutedEventArgs> onClick, string iconKey, double iconSize)
        {
            var button = new Button { Classes = { "round", kind } };
            button.Click += onClick;
            var icon = MakeIcon(iconKey);
            icon.Width = iconSize;
            icon.Height = iconSize;
            button.Content = icon;
            return button;
        }

        TextBlock Cell(string style, int row, int column)
        {
            var cell = new TextBlock { Classes = { style } };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            return cell;
        }

        Run BoundRun(string path)
        {
            var run = new Run();
            run.Bind(Run.TextProperty, new Binding(path));
            return run;
        }

        void AddSeparatedRuns(TextBlock target, string first, string second)
        {
            target.Inlines!.Add(BoundRun(first));
            target.Inlines.Add(" ");
            target.Inlines.Add(new Run { Text = "  ·  " });
            target.Inlines.Add(" ");
            target.Inlines.Add(BoundRun(second));
        }

        StackPanel CountBlock(string countPath, string brushKey, string labelKey)
        {
            var block = new StackPanel { Spacing = 1 };
            var count = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center
            };
            count.Bind(TextBlock.TextProperty, new Binding(countPath));
            count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable(brushKey));
            block.Children.Add(count);
            var label = new TextBlock { Classes = { "overlayLabel" }, TextAlignment = TextAlignment.Center };
            Localize(label, TextBlock.TextProperty, labelKey);
            block.Children.Add(label);
            return block;
        }

        Localize(this, TitleProperty, "TriageTitle");
        Width = 1240;
        Height = 880;
        MinWidth = 820;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("TordavanBase"));
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Tordavan.App/Assets/tordavan.png")));
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        ExtendClientAreaTitleBarHeightHint = -1;

        AddKey("OemPlus", "ZoomInCommand");
        AddKey("OemMinus", "ZoomOutCommand");
        AddKey("D0", "ZoomFitCommand");
        AddKey("D1", "ZoomOneToOneCommand");

        var root = new Grid { RowDefinitions = new RowDefinitions("38,*") };
        root.Bind(MarginProperty, this.GetObservable(OffScreenMarginProperty));
        Content = root;

        // Title bar
        var chrome = new Border { Classes = { "chrome" } };
        Grid.SetRow(chrome, 0);
        chrome.PointerPressed += OnChromePointerPressed;
        chrome.DoubleTapped += OnChromeDoubleTapped;
        root.Children.Add(chrome);

        var chromeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        chrome.Child = chromeGrid;

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0)
        };
        Grid.SetColumn(titlePanel, 0);
        var wordmark = new TextBlock { Classes = { "wordmark" }, VerticalAlignment = VerticalAlignment.Center };
        Localize(wordmark, TextBlock.TextProperty, "TriageTitle");
        titlePanel.Children.Add(wordmark);
        var progressText = new TextBlock { Classes = { "faint" }, VerticalAlignment = VerticalAlignment.Center };
        progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
        titlePanel.Children.Add(progressText);
        chromeGrid.Children.Add(titlePanel);

        var progress = new ProgressBar
        {
            Height = 3,
            Minimum = 0,
            Maximum = 100,
            MaxWidth = 420,
            Margin = new Thickness(24, 0, 24, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(progress, 1);
        progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        chromeGrid.Children.Add(progress);

        var zoomPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(zoomPanel, 2);
        zoomPanel.Children.Add(IconTool("ZoomOutCommand", "ZoomOutKey", "ZoomOut", "IconZoomOut"));
        var zoomText = new TextBlock
        {
            Classes = { "mono", "muted" },
            Width = 52,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        zoomText.Bind(TextBlock.TextProperty, new Binding("ZoomText"));
        zoomPanel.Children.Add(zoomText);
        zoomPanel.Children.Add(IconTool("ZoomInCommand", "ZoomInKey", "ZoomIn", "IconZoomIn"));
        var oneToOne = new Button { Classes = { "tool" }, Content = "1:1" };
        oneToOne.Bind(Button.CommandProperty, new Binding("ZoomOneToOneCommand"));
        Localize(oneToOne, ToolTip.TipProperty, "ZoomOneToOneKey");
        Localize(oneToOne, AutomationProperties.NameProperty, "ZoomOneToOne");
        zoomPanel.Children.Add(oneToOne);
        zoomPanel.Children.Add(IconTool("ZoomFitCommand", "ZoomFit", "ZoomFitShort", "IconExpand"));
        chromeGrid.Children.Add(zoomPanel);

        WindowButtons = new StackPanel { Name = "WindowButtons", Orientation = Orientation.Horizontal };
        nameScope.Register("WindowButtons", WindowButtons);
        Grid.SetColumn(WindowButtons, 3);
        WindowButtons.Children.Add(ChromeButton(OnMinimize, "WindowMinimize",
            new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M 0,0 H 10") }));
        MaximizeGlyph = new Avalonia.Controls.Shapes.Path { Name = "MaximizeGlyph", Data = Geometry.Parse(MaximizeGeometry) };
        nameScope.Register("MaximizeGlyph", MaximizeGlyph);
        MaximizeButton = ChromeButton(OnToggleMaximize, "WindowMaximize", MaximizeGlyph);
        MaximizeButton.Name = "MaximizeButton";
        nameScope.Register("MaximizeButton", MaximizeButton);
        WindowButtons.Children.Add(MaximizeButton);
        var close = ChromeButton(OnClose, "WindowClose",
            new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M 0,0 L 10,10 M 10,0 L 0,10") });
        close.Classes.Add("chromeClose");
        WindowButtons.Children.Add(close);
        chromeGrid.Children.Add(WindowButtons);

        // Image stage
        var stage = new Panel { ClipToBounds = true };
        Grid.SetRow(stage, 1);
        stage.Bind(Panel.BackgroundProperty, stage.GetResourceObservable("TordavanImageBack"));
        stage.PointerPressed += OnComparePointerPressed;
        stage.PointerMoved += OnComparePointerMoved;
        root.Children.Add(stage);

        Card = new SyncImageView
        {
            Name = "Card",
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative)
        };
        nameScope.Register("Card", Card);
        Card.Bind(IsVisibleProperty, new Binding("!IsFinished"));
        Card.Bind(SyncImageView.SourceProperty, new Binding("CurrentImage"));
        Card.Bind(SyncImageView.NativeWidthProperty, new Binding("ImageWidth"));
        Card.Bind(SyncImageView.NativeHeightProperty, new Binding("ImageHeight"));
        Card.Bind(SyncImageView.MagnificationProperty, new Binding("Magnification") { Mode = BindingMode.TwoWay });
        Card.Bind(SyncImageView.CenterXProperty, new Binding("CenterX") { Mode = BindingMode.TwoWay });
        Card.Bind(SyncImageView.CenterYProperty, new Binding("CenterY") { Mode = BindingMode.TwoWay });
        Card.Bind(SyncImageView.IsFittedProperty, new Binding("IsFitted") { Mode = BindingMode.TwoWay });
        Card.Transitions = new Transitions
        {
            new TransformOperationsTransition
            {
                Property = RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(240),
                Easing = new CubicEaseOut()
            },
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(240),
                Easing = new CubicEaseOut()
            }
        };
        stage.Children.Add(Card);

        var loading = new TextBlock
        {
            Classes = { "faint" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Localize(loading, TextBlock.TextProperty, "ImageLoading");
        loading.Bind(IsVisibleProperty, new Binding("IsLoading"));
        stage.Children.Add(loading);

        var bestShot = new Border
        {
            Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 4, 10, 4)
        };
        bestShot.Bind(Border.BackgroundProperty, bestShot.GetResourceObservable("TordavanKeeper"));
        bestShot.Bind(IsVisibleProperty, new Binding("IsBestShot"));
        var bestShotText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.8,
            Foreground = new ImmutableSolidColorBrush(0xFF06170D)
        };
        Localize(bestShotText, TextBlock.TextProperty, "BadgeBestShot");
        bestShot.Child = bestShotText;
        stage.Children.Add(bestShot);

        var favoriteBadge = new Border
        {
            Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(9, 4, 9, 4)
        };
        favoriteBadge.Bind(Border.BackgroundProperty, favoriteBadge.GetResourceObservable("TordavanWarn"));
        favoriteBadge.Bind(IsVisibleProperty, new Binding("Current.IsFavorite") { FallbackValue = false });
        var favoriteRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var star = MakeIcon("IconStar");
        star.Width = 12;
        star.Height = 12;
        star.Foreground = new ImmutableSolidColorBrush(0xFF1B1405);
        favoriteRow.Children.Add(star);
        var favoriteText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.8,
            Foreground = new ImmutableSolidColorBrush(0xFF1B1405),
            VerticalAlignment = VerticalAlignment.Center
        };
        Localize(favoriteText, TextBlock.TextProperty, "BadgeFavorite");
        favoriteRow.Children.Add(favoriteText);
        favoriteBadge.Child = favoriteRow;
        stage.Children.Add(favoriteBadge);

        // Image details
        var details = new Border
        {
            Classes = { "overlayPanel" },
            Margin = new Thickness(16),
            MaxWidth = 300,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        details.Bind(IsVisibleProperty, new Binding("!IsFinished"));
        details.Bind(ToolTip.TipProperty, new Binding("CurrentPath"));
        var detailRows = new StackPanel { Spacing = 9 };
        details.Child = detailRows;

        var fileName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new ImmutableSolidColorBrush(0xFFF2F5F8)
        };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        detailRows.Children.Add(fileName);

        var metrics = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 18,
            RowSpacing = 4
        };
        var sharpnessLabel = Cell("overlayLabel", 0, 0);
        Localize(sharpnessLabel, TextBlock.TextProperty, "MetricSharpnessLabel");
        metrics.Children.Add(sharpnessLabel);
        var sharpness = Cell("overlayWord", 0, 1);
        sharpness.Bind(TextBlock.TextProperty, new Binding("SharpnessWord"));
        metrics.Children.Add(sharpness);
        var exposureLabel = Cell("overlayLabel", 1, 0);
        Localize(exposureLabel, TextBlock.TextProperty, "MetricExposure");
        metrics.Children.Add(exposureLabel);
        var exposure = Cell("overlayWord", 1, 1);
        exposure.Bind(TextBlock.TextProperty, new Binding("ExposureWord"));
        metrics.Children.Add(exposure);
        var imageLabel = Cell("overlayLabel", 2, 0);
        Localize(imageLabel, TextBlock.TextProperty, "MetricImage");
        metrics.Children.Add(imageLabel);
        var imageValue = Cell("overlayValue", 2, 1);
        AddSeparatedRuns(imageValue, "Dimensions", "FileSize");
        metrics.Children.Add(imageValue);
        detailRows.Children.Add(metrics);

        var compare = new TextBlock { Classes = { "overlayCompare" }, TextWrapping = TextWrapping.Wrap };
        compare.Bind(TextBlock.TextProperty, new Binding("CompareText"));
        compare.Bind(IsVisibleProperty, new Binding("CompareText") { Converter = StringConverters.IsNotNullOrEmpty });
        detailRows.Children.Add(compare);

        var hint = new TextBlock { Classes = { "overlayLabel" }, TextWrapping = TextWrapping.Wrap };
        hint.Bind(TextBlock.TextProperty, new Binding("HintText"));
        hint.Bind(IsVisibleProperty, new Binding("HintText") { Converter = StringConverters.IsNotNullOrEmpty });
        detailRows.Children.Add(hint);

        var captureInfo = new TextBlock { Classes = { "overlayLabel" }, TextTrimming = TextTrimming.CharacterEllipsis };
        AddSeparatedRuns(captureInfo, "CaptureDate", "CameraText");
        detailRows.Children.Add(captureInfo);
        stage.Children.Add(details);

        // Counts
        var counts = new Border
        {
            Classes = { "overlayPanel" },
            Margin = new Thickness(16),
            Padding = new Thickness(14, 9, 14, 9),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        counts.Bind(IsVisibleProperty, new Binding("!IsFinished"));
        var countRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        countRow.Children.Add(CountBlock("KeptCount", "TordavanKeeper", "CountKept"));
        countRow.Children.Add(CountBlock("RemovedCount", "TordavanDanger", "CountRemoved"));
        countRow.Children.Add(CountBlock("FavoriteCount", "TordavanWarn", "CountFavorite"));
        counts.Child = countRow;
        stage.Children.Add(counts);

        // Actions
        var actions = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(16, 0, 16, 20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        actions.Bind(IsVisibleProperty, new Binding("!IsFinished"));
        var decisionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var remove = RoundButton("remove", OnRemove, "IconTrash2", 22);
        Localize(remove, ToolTip.TipProperty, "TriageRemoveTip");
        Localize(remove, AutomationProperties.NameProperty, "TriageRemove");
        decisionRow.Children.Add(remove);
        var favorite = RoundButton("favorite", OnFavorite, "IconStar", 17);
        favorite.VerticalAlignment = VerticalAlignment.Center;
        Localize(favorite, ToolTip.TipProperty, "TriageFavoriteTip");
        Localize(favorite, AutomationProperties.NameProperty, "TriageFavorite");
        decisionRow.Children.Add(favorite);
        var keep = RoundButton("keep", OnKeep, "IconHeart", 22);
        Localize(keep, ToolTip.TipProperty, "TriageKeepTip");
        Localize(keep, AutomationProperties.NameProperty, "TriageKeep");
        decisionRow.Children.Add(keep);
        actions.Children.Add(decisionRow);

        var undo = RoundButton("minor", OnUndo, "IconUndo2", 16);
        undo.HorizontalAlignment = HorizontalAlignment.Center;
        undo.Bind(IsEnabledProperty, new Binding("CanUndo"));
        undo.Bind(ToolTip.TipProperty, new Binding("UndoTip"));
        Localize(undo, AutomationProperties.NameProperty, "TriageUndo");
        actions.Children.Add(undo);
        stage.Children.Add(actions);

        // Finished
        var finished = new StackPanel
        {
            Classes = { "overlayCard" },
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        finished.Bind(IsVisibleProperty, new Binding("IsFinished"));
        var headline = new TextBlock { Classes = { "h2" }, FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center };
        Localize(headline, TextBlock.TextProperty, "FinishedHeadline");
        finished.Children.Add(headline);
        var finishedHint = new TextBlock
        {
            Classes = { "faint" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 440,
            TextWrapping = TextWrapping.Wrap
        };
        Localize(finishedHint, TextBlock.TextProperty, "TriageFinishedHint");
        finished.Children.Add(finishedHint);

        var finishedButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var finishedUndo = RoundButton("minor", OnUndo, "IconUndo2", 17);
        finishedUndo.Bind(IsEnabledProperty, new Binding("CanUndo"));
        Localize(finishedUndo, ToolTip.TipProperty, "TriageUndo");
        Localize(finishedUndo, AutomationProperties.NameProperty, "TriageUndo");
        finishedButtons.Children.Add(finishedUndo);

        var done = new Button { Classes = { "primary" } };
        done.Click += OnClose;
        Localize(done, AutomationProperties.NameProperty, "WindowClose");
        var doneContent = new StackPanel { Classes = { "iconLabel" } };
        doneContent.Children.Add(MakeIcon("IconCheck"));
        var doneText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Localize(doneText, TextBlock.TextProperty, "WindowClose");
        doneContent.Children.Add(doneText);
        done.Content = doneContent;
        finishedButtons.Children.Add(done);
        finished.Children.Add(finishedButtons);
        stage.Children.Add(finished);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
