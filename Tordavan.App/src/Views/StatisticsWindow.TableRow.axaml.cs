/*
 * Builds table rows in code: each row is a three-column grid whose text blocks bind by path to
 * Label, Detail and Value on whatever data context the row receives. Neither method keeps state,
 * so each call returns a fresh grid that no other row shares.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Tordavan.App.Views;

public partial class StatisticsWindow : Window
{
    private static Control BuildTableRow()
    {
        // The label column takes whatever width the two fixed 90-unit columns leave; in a 400-wide
        // row it gets 220.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,90"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var label = new TextBlock();
        grid.Children.Add(label);
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // A dynamic resource lets the label colour follow later changes to the TordavanText
        // resource instead of keeping the first value it found.
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TordavanText"));

        var detail = new TextBlock();
        grid.Children.Add(detail);
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.HorizontalAlignment = HorizontalAlignment.Right;
        // The faint and mono classes only change the look if a style selects them.
        detail.Classes.Add("faint");

        var value = new TextBlock();
        grid.Children.Add(value);
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.Classes.Add("mono");

        return grid;
    }

    /// <summary>
    /// This builds the same layout as BuildTableRow, so rows in both lists align alike.
    /// </summary>
    private static Control BuildGroupKindTableRow()
    {
        // Columns or margin changed here must also change in BuildTableRow, or the two lists stop
        // aligning.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,90"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var label = new TextBlock();
        grid.Children.Add(label);
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TordavanText"));

        var detail = new TextBlock();
        grid.Children.Add(detail);
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.HorizontalAlignment = HorizontalAlignment.Right;
        detail.Classes.Add("faint");

        var value = new TextBlock();
        grid.Children.Add(value);
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.Classes.Add("mono");

        return grid;
    }
}
