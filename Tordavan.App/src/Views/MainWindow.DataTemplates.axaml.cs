/*
 * Builds the main window's list item templates in code instead of markup. Each method returns a
 * FuncDataTemplate that ignores its item and scope arguments and builds a new control tree, whose
 * content comes from bindings resolved against the DataContext the host assigns to that tree.
 * Metric rows lay out three bound strings in a grid. Warnings and notes show the whole item as
 * wrapped text. Selectable entries pair a title and description with a check icon that follows the
 * enclosing ListBoxItem's selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Tordavan.App.Controls;
using IconControl = Tordavan.App.Controls.Icon;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Any item with Label, Value and Detail properties works here. The star column gives the label
    /// the leftover width, and the fixed widths of 80 and 110 keep the Auto value and detail
    /// columns lined up from row to row.
    /// </summary>
    private IDataTemplate CreateMetricRowTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            Margin = new Thickness(0, 0, 0, 7)
        };

        var label = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Width = 80,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Adds the mono class so that style selectors for that class apply to the value text.
        value.Classes.Add("mono");
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(value);

        var detail = new TextBlock
        {
            FontSize = 13,
            Width = 110,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        detail.Classes.Add("mono");
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // A resource observable keeps the colour in step if the TordavanAccent resource changes, for
        // example on a theme switch, where a one-time lookup would keep the old brush.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TordavanAccent"));
        grid.Children.Add(detail);

        return grid;
    });

    /// <summary>
    /// An empty Binding binds to the DataContext itself, so the item should be the warning text, or
    /// an object that converts to it.
    /// </summary>
    private IDataTemplate CreateWarningTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4)
        };
        text.Bind(TextBlock.TextProperty, new Binding());
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TordavanWarn"));
        return text;
    });

    /// <summary>
    /// The fixed 24-pixel first column keeps every title in line whether or not the check icon is
    /// visible.
    /// </summary>
    private IDataTemplate CreateSelectableEntryTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(24, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star)
            }
        };

        var check = new Icon
        {
            Margin = new Thickness(0, 1, 9, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(check, 0);
        // This is a one-time lookup made when the tree is built, so unlike the foreground below,
        // the icon geometry will not follow later changes to the IconCheck resource.
        check.SetValue(IconControl.DataProperty, this.FindResource("IconCheck"));
        check.Bind(TemplatedControl.ForegroundProperty, check.GetResourceObservable("TordavanAccent"));
        // Selection state lives on the ListBoxItem container, not on the item, so the check
        // follows the ListBox's selection without the item model tracking it.
        check.Bind(Visual.IsVisibleProperty, new Binding("IsSelected")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBoxItem)
            }
        });
        grid.Children.Add(check);

        var stack = new StackPanel
        {
            Spacing = 2
        };
        Grid.SetColumn(stack, 1);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        stack.Children.Add(title);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        description.Classes.Add("faint");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        stack.Children.Add(description);

        grid.Children.Add(stack);
        return grid;
    });

    /// <summary>
    /// Same shape as the warning template, but it sets no foreground and relies on the faint class
    /// for its look.
    /// </summary>
    private IDataTemplate CreateNoteTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        };
        text.Classes.Add("faint");
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    });
}
