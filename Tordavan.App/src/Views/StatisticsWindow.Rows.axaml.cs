using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

/// <summary>The tab strip's panel and the table rows that BuildLayout's lists use.</summary>
public partial class StatisticsWindow : Window
{
    private static Panel? CreateSegmentsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    // The rows bind to the item's DataContext (a StatRow); the argument is the item the template receives.
    private static Control CreateBalanceRow(StatRow? row) => BuildTableRow();
    private static Control CreateLibraryRow(StatRow? row) => BuildTableRow();
    private static Control CreateFormatRow(StatRow? row) => BuildTableRow();
    private static Control CreateCameraRow(StatRow? row) => BuildTableRow();
    private static Control CreateGroupKindRow(StatRow? row) => BuildGroupKindTableRow();

    /// <summary>A folder: its name and size, the count text beneath, and a bar of its redundant share.</summary>
    private static Control CreateHotspotRow(StatRow? row)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        grid.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(StatRow.Label)) });
        grid.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1, Classes = { "mono" }, HorizontalAlignment = HorizontalAlignment.Right,
            [!TextBlock.TextProperty] = new Binding(nameof(StatRow.Value))
        });
        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 1, Classes = { "faint" },
            [!TextBlock.TextProperty] = new Binding(nameof(StatRow.Detail))
        });
        grid.Children.Add(new ProgressBar
        {
            [Grid.RowProperty] = 2, [Grid.ColumnSpanProperty] = 2, Minimum = 0, Maximum = 1,
            MinHeight = 3, Height = 3, Margin = new Thickness(0, 4, 0, 0),
            [!RangeBase.ValueProperty] = new Binding(nameof(StatRow.Share))
        });
        return grid;
    }
}
