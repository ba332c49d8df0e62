using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Items panel that lays the tile board's entries out side by side and wraps them.
    /// </summary>
    private static WrapPanel BuildTileBoardItemsPanel()
    {
        // Each call builds a new panel because an Avalonia control can have only one parent.
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// Row of the first list: the value type's name, repeated as the tooltip.
    /// </summary>
    private static TextBlock BuildFirstValueTypeRow()
    {
        var text = new TextBlock();
        // The path is looked up by name on the row's DataContext at runtime, so renaming
        // BindingValueTypeName on the item type raises no compile error and leaves the text empty.
        text.Bind(TextBlock.TextProperty, new Binding("BindingValueTypeName"));
        // Uses the same path as the text, so the tooltip always matches it.
        text.Bind(ToolTip.TipProperty, new Binding("BindingValueTypeName"));
        return text;
    }

    /// <summary>
    /// Items panel that lays the browse board's entries out side by side and wraps them.
    /// </summary>
    private static WrapPanel BuildBrowseBoardItemsPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// Row of the second list: the value type's name, repeated as the tooltip.
    /// </summary>
    private static TextBlock BuildSecondValueTypeRow()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("BindingValueTypeName"));
        text.Bind(ToolTip.TipProperty, new Binding("BindingValueTypeName"));
        return text;
    }

    /// <summary>
    /// Items panel that only realises the visible entries of a long list.
    /// </summary>
    private static VirtualizingStackPanel BuildVirtualizingItemsPanel()
    {
        return new VirtualizingStackPanel();
    }
}
