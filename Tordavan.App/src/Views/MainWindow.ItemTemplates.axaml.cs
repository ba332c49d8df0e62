/*
 * Builds the controls that show list entries in the window: one radio button per metric-style
 * entry, showing its label and a sample line, and one per language entry, showing its display
 * name. Each button takes its text and checked state from the entry it shows. Clicking a button
 * runs a selection command found on the enclosing list's data context, with that entry as the
 * parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    private static class ItemTemplates
    {
        public static object BuildMetricStyleItem(IServiceProvider serviceProvider)
        {
            var radio = new RadioButton();
            // Radio buttons that share this group name uncheck each other, so only one metric
            // style shows as checked at a time.
            radio.GroupName = "MetricStyle";
            radio.Margin = new Thickness(0, 0, 0, 8);
            radio.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            radio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            // The button's own data context is the entry, so the command is looked up on the data
            // context of the nearest ItemsControl ancestor instead.
            radio.Bind(Button.CommandProperty, new Binding("DataContext.SelectMetricStyleCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            });
            // A binding with no path yields the entry itself, which tells the command which entry
            // was picked.
            radio.Bind(Button.CommandParameterProperty, new Binding());

            var panel = new StackPanel();
            panel.Spacing = 1;

            var label = new TextBlock();
            panel.Children.Add(label);
            label.FontSize = 12;
            label.FontWeight = FontWeight.SemiBold;
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var sample = new TextBlock();
            panel.Children.Add(sample);
            sample.Classes.Add("mono");
            sample.Classes.Add("muted");
            sample.Bind(TextBlock.TextProperty, new Binding("Sample"));

            radio.Content = panel;
            return radio;
        }

        public static object BuildLanguageItem(IServiceProvider serviceProvider)
        {
            var radio = new RadioButton();
            // A separate group name keeps language choices from unchecking the metric-style
            // buttons.
            radio.GroupName = "Language";
            radio.Margin = new Thickness(0, 0, 0, 4);
            radio.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
            radio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            radio.Bind(Button.CommandProperty, new Binding("DataContext.SelectLanguageCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            });
            radio.Bind(Button.CommandParameterProperty, new Binding());

            var label = new TextBlock();
            label.FontSize = 12;
            label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

            radio.Content = label;
            return radio;
        }
    }
}
