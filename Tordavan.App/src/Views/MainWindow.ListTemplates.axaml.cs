/*
 * Code factories for the panels and item controls that MainWindow's lists use; each call returns a
 * new control whose bindings resolve against the data context it later gets. Four panel factories
 * return identical horizontal WrapPanels and one a horizontal StackPanel. The text factories bind
 * Name, one adding Description as tooltip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Tordavan.App.Controls;
using IconControl = Tordavan.App.Controls.Icon;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    private static class ListTemplates
    {
        public static Control BuildFirstItemsPanel() =>
            new WrapPanel { Orientation = Orientation.Horizontal };

        public static Control BuildSecondItemsPanel() =>
            new WrapPanel { Orientation = Orientation.Horizontal };

        public static Control BuildThirdItemsPanel() =>
            new WrapPanel { Orientation = Orientation.Horizontal };

        public static Control BuildNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        public static Control BuildFourthItemsPanel() =>
            new WrapPanel { Orientation = Orientation.Horizontal };

        public static Control BuildHorizontalItemsPanel() =>
            new StackPanel { Orientation = Orientation.Horizontal };

        public static Control BuildNameTextWithTip()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            text.Bind(ToolTip.TipProperty, new Binding("Description"));
            return text;
        }

        public static Control BuildDetailRow()
        {
            // Column 0 is fixed at 106, column 1 sizes to the value, which its MaxWidth caps at
            // 150, and column 2 takes the rest for the arrows; the bottom margin of 4 spaces
            // stacked rows.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("106,Auto,*"),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var label = new TextBlock();
            Grid.SetColumn(label, 0);
            label.Classes.Add("detailLabel");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            row.Children.Add(label);

            var value = new TextBlock { MaxWidth = 150 };
            Grid.SetColumn(value, 1);
            value.Classes.Add("detailValue");
            value.Classes.Add("mono");
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            row.Children.Add(value);

            // Both arrows share column 2, so they overlap if IsBetter and IsWorse are both true.
            row.Children.Add(BuildTrendIcon("IconArrowUp", "IsBetter", "TordavanKeeper"));
            row.Children.Add(BuildTrendIcon("IconArrowDown", "IsWorse", "TordavanDanger"));

            return row;
        }

        /// <summary>
        /// Builds one trend arrow for column 2, with geometry, visibility flag and colour chosen by
        /// the three keys and the tooltip bound to ComparisonTip.
        /// </summary>
        private static Icon BuildTrendIcon(string dataKey, string visibilityPath, string foregroundKey)
        {
            var icon = new Icon
            {
                Width = 12,
                Height = 12,
                Margin = new Thickness(6, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(icon, 2);
            // Looked up once at build time, so a missing key or no current Application leaves Data
            // null instead of throwing.
            icon.SetValue(IconControl.DataProperty, Application.Current?.FindResource(dataKey));
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            // Unlike the geometry, the foreground follows the resource through an observable, so
            // replacing that resource later updates the colour.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable(foregroundKey));
            icon.Bind(ToolTip.TipProperty, new Binding("ComparisonTip"));
            return icon;
        }
    }
}
