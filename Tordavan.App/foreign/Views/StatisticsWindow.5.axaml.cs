/*
 * Sets up a statistics window whose chart series and axes are properties reached through bindings
 * once the window becomes its own DataContext. The X axis gets one time label per bucket, spread
 * evenly over the last fourteen days. Both axes use the same separator and label paints. A static
 * row template builds a grid for each breakdown item that binds the item's Label, Fraction,
 * CountText and ScoreText.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Tordavan.App.Services;
using SkiaSharp;

namespace Tordavan.App.Views;

public partial class StatisticsWindow : Window
{
    /// <summary>
    /// Number of points on the trend axis, and so the number of labels TrendBucketLabel produces.
    /// </summary>
    private const int BucketCount = 30;
    private readonly StatisticsProvider _stats;

    public ObservableCollection<ISeries> Series { get; } = new();
    public Axis[] XAxes { get; }
    public Axis[] YAxes { get; }

    /// <summary>
    /// The data argument is ignored, so each call builds a new row whose bindings resolve against
    /// the item it is shown for.
    /// </summary>
    public static FuncDataTemplate<object> BreakdownRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildBreakdownRow());

    public StatisticsWindow(StatisticsProvider stats)
    {
        InitializeComponent();
        _stats = stats;

        XAxes = new[]
        {
            new Axis
            {
                Labels = TrendBucketLabel(BucketCount),
                TextSize = 12,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#264F55").WithAlpha(80)) { StrokeThickness = 1 },
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#7A8BA0")),
            },
        };

        YAxes = new[]
        {
            new Axis
            {
                TextSize = 11,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#264F55").WithAlpha(80)) { StrokeThickness = 1 },
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#7A8BA0")),
                NamePaint = new SolidColorPaint(SKColor.Parse("#7A8BA0")),
                Name = "Score",
                NameTextSize = 11,
            },
        };

        // This runs after the axes are assigned because those properties raise no change
        // notification, so bindings only see the values present when the DataContext is set.
        DataContext = this;
    }

    /// <summary>
    /// Labels run evenly from fourteen days ago to now. With 30 buckets, i = 0 gives ratio 0 and an
    /// offset of -336 hours, and i = 29 gives ratio 1 and an offset of 0, so steps are about 11.6
    /// hours. A single bucket uses ratio 0.5, which lands seven days back.
    /// </summary>
    private static string[] TrendBucketLabel(int buckets)
    {
        var labels = new string[buckets];
        if (buckets == 0) return labels;
        for (int i = 0; i < buckets; i++)
        {
            var ratio = buckets <= 1 ? 0.5 : (double)i / (buckets - 1);
            var offsetHours = -14 * 24 + ratio * (14 * 24);
            // Now is read inside the loop, so labels use local time at construction.
            var t = DateTime.Now.AddHours(offsetHours);
            labels[i] = $"{t:MMM d}\n{t:HH:mm}";
        }
        return labels;
    }

    private static Control BuildBreakdownRow()
    {
        // The label column takes the leftover width, while count and score get fixed 90-unit
        // columns so rows line up.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,90"),
            Margin = new Thickness(0, 0, 0, 6),
        };

        var labelPanel = new StackPanel();
        Grid.SetColumn(labelPanel, 0);

        var labelText = new TextBlock();
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Brushes come from resource lookups, so they follow the resources in scope for the
        // control.
        labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("TordavanText"));
        labelPanel.Children.Add(labelText);

        // Maximum 1 treats Fraction as a share, so 0.25 fills a quarter of the bar.
        var shareBar = new ProgressBar
        {
            Maximum = 1,
            Height = 3,
            Margin = new Thickness(0, 4, 0, 0),
        };
        shareBar.Bind(ProgressBar.ValueProperty, new Binding("Fraction"));
        shareBar.Bind(ProgressBar.ForegroundProperty, shareBar.GetResourceObservable("TordavanAccent"));
        shareBar.Bind(ProgressBar.BackgroundProperty, shareBar.GetResourceObservable("TordavanSurfaceAlt"));
        labelPanel.Children.Add(shareBar);

        grid.Children.Add(labelPanel);

        var countText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(countText, 1);
        countText.Bind(TextBlock.TextProperty, new Binding("CountText"));
        countText.Classes.Add("faint");
        grid.Children.Add(countText);

        var scoreText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(scoreText, 2);
        scoreText.Bind(TextBlock.TextProperty, new Binding("ScoreText"));
        scoreText.Classes.Add("mono");
        grid.Children.Add(scoreText);

        return grid;
    }
}
