using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        ConnectLists();
        ConnectActions();
        // Subscribes only when the new context is a MainWindowViewModel; any other context is
        // ignored.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.CopyToClipboardRequested += async text =>
                {
                    // Clipboard is null when the window has no platform clipboard; the request is
                    // then dropped without an error.
                    if (Clipboard is { } cb)
                        await cb.SetTextAsync(text);
                };
            }
        };
    }

    private static class ReportTemplates
    {
        public static Control BuildFolderReport()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            // Hides the whole report, header and rows included, while there is no folder report.
            panel.Bind(Visual.IsVisibleProperty, new Binding("HasFolderReport"));

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 2)
            };

            var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("FolderReportTitle"));
            header.Children.Add(title);

            var summary = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
            Grid.SetColumn(summary, 1);
            summary.Bind(TextBlock.TextProperty, new Binding("FolderReportSummary"));
            header.Children.Add(summary);

            panel.Children.Add(header);

            var note = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            note.Classes.Add("faint");
            note.Bind(TextBlock.TextProperty, new Binding("FolderReportNote"));
            note.Bind(Visual.IsVisibleProperty, new Binding("HasFolderReportNote"));
            panel.Children.Add(note);

            var separator = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 6) };
            // A resource observable keeps the separator colour following TordavanBorder when the
            // resource changes, which a one-time lookup would not.
            separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("TordavanBorder"));
            panel.Children.Add(separator);

            var rows = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<FolderReportRow>((_, _) => BuildFolderReportRow())
            };
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("FolderReportRows"));
            panel.Children.Add(rows);

            return panel;
        }

        public static Control BuildFolderReportRow()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("180,64,*"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var name = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(name);

            var count = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(count, 1);
            count.Bind(TextBlock.TextProperty, new Binding("Count"));
            row.Children.Add(count);

            var detail = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(16, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detail, 2);
            detail.Classes.Add("faint");
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            row.Children.Add(detail);

            return row;
        }

        public static Control BuildNoteLine()
        {
            var line = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };
            line.Classes.Add("faint");
            // A binding with no path takes the data context itself, so each item is shown as its
            // own text.
            line.Bind(TextBlock.TextProperty, new Binding());
            return line;
        }

        public static Control BuildCell()
        {
            var cell = new TextBlock();
            cell.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
            cell.FontSize = 12;
            cell.Padding = new Thickness(12, 9, 12, 9);
            cell.VerticalAlignment = VerticalAlignment.Center;
            return cell;
        }
    }
}
