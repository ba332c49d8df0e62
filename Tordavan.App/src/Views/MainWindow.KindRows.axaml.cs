/*
 * Builds three control trees in code: two entry rows and a horizontal wrap panel. Each call
 * returns a new tree. Each entry row is a two-row grid whose text children bind to KindLabel,
 * IdText and BottomText on whatever data context the grid receives. The service provider passed in
 * is what resolves the StaticResource and DynamicResource lookups, so each builder must be called
 * with a provider that can see those resources.
 */
using Avalonia.Controls;
using System;
using Avalonia;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using IconControl = Tordavan.App.Controls.Icon;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_6
    {
        /// <summary>
        /// Row layout for one entry: kind icon on the left spanning both rows, kind label and id on
        /// the top row, detail line below. It differs from BuildLayersKindRow only in the kind tooltip and
        /// the archive icon.
        /// </summary>
        public static object BuildArchiveKindRow(IServiceProvider serviceProvider)
        {
            // Columns are icon (Auto), kind label (*, taking the remaining width) and id (Auto,
            // sized to its text). The 3-unit top and bottom margin separates stacked rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };
            // The tooltip repeats KindLabel, so the full label stays readable when the text block
            // below trims it with an ellipsis.
            grid.Bind(ToolTip.TipProperty, new Binding("KindLabel"));

            var icon = new IconControl();
            grid.Children.Add(icon);
            Grid.SetRow(icon, 0);
            // Spanning both rows with centre alignment keeps the icon vertically centred against
            // the label and detail lines together.
            Grid.SetRowSpan(icon, 2);
            Grid.SetColumn(icon, 0);
            icon.Classes.Add("kind");
            // A static lookup is resolved once while the tree is built, so replacing IconArchive
            // afterwards does not change icons that already exist.
            icon.SetValue(IconControl.DataProperty, new StaticResourceExtension("IconArchive").ProvideValue(serviceProvider));
            icon.Margin = new Thickness(0, 0, 9, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;

            var kindText = new TextBlock();
            grid.Children.Add(kindText);
            Grid.SetRow(kindText, 0);
            Grid.SetColumn(kindText, 1);
            kindText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
            kindText.FontSize = 12;
            // Trimming only takes effect because column 1 is star-sized: a long label is cut short
            // instead of pushing the id out of view.
            kindText.TextTrimming = TextTrimming.CharacterEllipsis;

            var idText = new TextBlock();
            grid.Children.Add(idText);
            Grid.SetRow(idText, 0);
            Grid.SetColumn(idText, 2);
            idText.Bind(TextBlock.TextProperty, new Binding("IdText"));
            idText.Classes.Add("mono");
            idText.FontWeight = FontWeight.SemiBold;
            idText.Margin = new Thickness(8, 0, 0, 0);
            // A dynamic resource binding, unlike the static icon lookup, keeps the id colour
            // following TordavanAccent if that resource is replaced at runtime.
            idText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TordavanAccent").ProvideValue(serviceProvider));

            var bottomText = new TextBlock();
            grid.Children.Add(bottomText);
            Grid.SetRow(bottomText, 1);
            Grid.SetColumn(bottomText, 1);
            // Spanning columns 1 and 2 lets the detail line use the width under both the label and
            // the id, while leaving the icon column clear.
            Grid.SetColumnSpan(bottomText, 2);
            bottomText.Classes.Add("faint");
            bottomText.Bind(TextBlock.TextProperty, new Binding("BottomText"));

            return grid;
        }

        /// <summary>
        /// Builds the same layout as the archive row, but shows IconLayers and sets no tooltip on
        /// the grid.
        /// </summary>
        public static object BuildLayersKindRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var icon = new IconControl();
            grid.Children.Add(icon);
            Grid.SetRow(icon, 0);
            Grid.SetRowSpan(icon, 2);
            Grid.SetColumn(icon, 0);
            icon.Classes.Add("kind");
            icon.SetValue(IconControl.DataProperty, new StaticResourceExtension("IconLayers").ProvideValue(serviceProvider));
            icon.Margin = new Thickness(0, 0, 9, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;

            var kindText = new TextBlock();
            grid.Children.Add(kindText);
            Grid.SetRow(kindText, 0);
            Grid.SetColumn(kindText, 1);
            kindText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
            kindText.FontSize = 12;
            kindText.TextTrimming = TextTrimming.CharacterEllipsis;

            var idText = new TextBlock();
            grid.Children.Add(idText);
            Grid.SetRow(idText, 0);
            Grid.SetColumn(idText, 2);
            idText.Bind(TextBlock.TextProperty, new Binding("IdText"));
            idText.Classes.Add("mono");
            idText.FontWeight = FontWeight.SemiBold;
            idText.Margin = new Thickness(8, 0, 0, 0);
            idText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TordavanAccent").ProvideValue(serviceProvider));

            var bottomText = new TextBlock();
            grid.Children.Add(bottomText);
            Grid.SetRow(bottomText, 1);
            Grid.SetColumn(bottomText, 1);
            Grid.SetColumnSpan(bottomText, 2);
            bottomText.Classes.Add("faint");
            bottomText.Bind(TextBlock.TextProperty, new Binding("BottomText"));

            return grid;
        }

        public static object BuildHorizontalWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Orientation is set at Template priority rather than as a local value, so a local
            // value assigned to the panel later takes precedence over it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
