/*
 * Builds the statistics window's whole visual tree in code: size and icon, a few local styles,
 * then a four-row grid holding header metrics, a tab strip, a scrolling body and a footer with a
 * reset button. Nearly every value is a binding by property name against the window's DataContext,
 * so the view model decides what each element shows and whether it is visible. A misspelled name
 * is not caught at compile time. Fixed text comes from WithText, which turns a resource key into a
 * binding or a plain value. CardTitle, NothingYet and Chart are small factories that keep repeated
 * pieces alike, and the styles added first give every card, card title and chart its shape.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using Tordavan.App.Localization;
using Tordavan.App.ViewModels;
using SkiaSharp;

namespace Tordavan.App.Views;

public partial class StatisticsWindow : Window
{
    /// <summary>
    /// Builds everything into local variables, and no control is kept in a field. Afterwards the
    /// window reaches these controls only through their bindings and the reset button's Click
    /// handler.
    /// </summary>
    private void BuildLayout()
    {
        // The window title goes through the same key lookup as every other fixed text. It
        // therefore follows whatever WithText yields for StatsTitle, either a binding or a fixed
        // string.
        WithText(this, TitleProperty, "StatsTitle");
        // At the minimum width of 720, about 340 pixels remain for the text column of a two-column
        // card: 720 minus 32 of body margin, 32 of card padding, the 300-pixel pie column and its
        // 16-pixel neighbour margin.
        Width = 1080;
        Height = 760;
        MinWidth = 720;
        MinHeight = 520;
        // CenterOwner centres the window over its owner when it is shown with one.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The ! indexer attaches a binding rather than a one-time value. A dynamic resource
        // re-resolves when the resource dictionary changes, so the background follows a theme swap
        // without rebuilding the window.
        this[!BackgroundProperty] = new DynamicResourceExtension("TordavanCanvas");
        // AssetLoader.Open throws if the avares resource is missing from the Tordavan.App assembly,
        // so opening the window would fail.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Tordavan.App/Assets/tordavan.png")));

        // Styles in the window's own Styles collection apply to every matching descendant, and a
        // Border picks these up only with the card class. The 12-pixel bottom margin is what
        // separates stacked cards; the 16-pixel padding is the inset inside each one.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TordavanSurface")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TordavanBorder")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(16)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 12))
            }
        });
        // Titles made by CardTitle carry this class. Its 10-pixel bottom margin sets the gap
        // before a card's content, which the hint lines on the habits page partly cancel with a
        // negative top margin.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cardTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TordavanText")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10))
            }
        });
        // Every line chart built by Chart gets a fixed 200-pixel height here. Tooltip paints are
        // SkiaSharp colours rather than Avalonia brushes, so they are fixed values and do not
        // follow the theme resources used elsewhere.
        Styles.Add(new Style(x => x.OfType<CartesianChart>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 200d),
                new Setter(CartesianChart.TooltipBackgroundPaintProperty, new SolidColorPaint(SKColor.Parse("#2E333A"))),
                new Setter(CartesianChart.TooltipTextPaintProperty, new SolidColorPaint(SKColor.Parse("#E6E9ED"))),
                new Setter(CartesianChart.TooltipTextSizeProperty, 12d)
            }
        });
        // Pie charts are fixed at 280 by 280, so they fit the 300-pixel first column of each
        // two-column card with 20 pixels to spare. Tooltip settings match the line charts, with
        // automatic tooltip placement added.
        Styles.Add(new Style(x => x.OfType<PieChart>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 280d),
                new Setter(Layoutable.WidthProperty, 280d),
                new Setter(PieChart.TooltipBackgroundPaintProperty, new SolidColorPaint(SKColor.Parse("#2E333A"))),
                new Setter(PieChart.TooltipTextPaintProperty, new SolidColorPaint(SKColor.Parse("#E6E9ED"))),
                new Setter(PieChart.TooltipTextSizeProperty, 12d),
                new Setter(PieChart.TooltipPositionProperty, TooltipPosition.Auto)
            }
        });

        // Row 0 shows two headline figures side by side, each with a big value, a localized label
        // and a faint secondary line, and then a CountingSince line below both.
        var header = new Border
        {
            [Grid.RowProperty] = 0,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanChrome"),
            Padding = new Thickness(24, 18, 24, 18),
            Child = new StackPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The 48-pixel spacing is the only gap between the scanned and freed
                        // columns, because neither column sets a margin.
                        Orientation = Orientation.Horizontal,
                        Spacing = 48,
                        Children =
                        {
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Classes = { "metricBig" }, [!TextBlock.TextProperty] = new Binding("ScannedText") },
                                    WithText(new TextBlock { Classes = { "muted" } }, TextBlock.TextProperty, "StatsScanned"),
                                    new TextBlock { Classes = { "faint" }, [!TextBlock.TextProperty] = new Binding("ScanRunsText") }
                                }
                            },
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The freed figure is tinted through a local binding to
                                        // the TordavanKeeper resource. A local value outranks
                                        // style setters, so this tint wins over any foreground a
                                        // metricBig style may set.
                                        Classes = { "metricBig" },
                                        [!TextBlock.TextProperty] = new Binding("FreedText"),
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanKeeper")
                                    },
                                    WithText(new TextBlock { Classes = { "muted" } }, TextBlock.TextProperty, "StatsFreed"),
                                    new TextBlock { Classes = { "faint" }, [!TextBlock.TextProperty] = new Binding("CleanedSince") }
                                }
                            }
                        }
                    },
                    new TextBlock
                    {
                        Classes = { "faint" },
                        [!TextBlock.TextProperty] = new Binding("CountingSince"),
                        Margin = new Thickness(0, 12, 0, 0)
                    }
                }
            }
        };

        // Row 1 is the page selector. SelectedItem on a ListBox binds two-way by default, so a
        // click writes the chosen tab to SelectedTab, and the Is...Page flags bound on the four
        // page panels decide which one shows. ItemsPanel takes a template, so CreateSegmentsPanel
        // is called whenever the ListBox builds its items host, not once here.
        var tabs = new Border
        {
            [Grid.RowProperty] = 1,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanPanelHead"),
            Padding = new Thickness(16, 8, 16, 8),
            Child = new ListBox
            {
                Classes = { "segments" },
                [!ItemsControl.ItemsSourceProperty] = new Binding("Tabs"),
                [!ListBox.SelectedItemProperty] = new Binding("SelectedTab"),
                ItemsPanel = new FuncTemplate<Panel?>(CreateSegmentsPanel)
            }
        };

        // The balance page is shown for IsBalancePage, and each card inside binds its own
        // visibility, so an empty card drops out and the next one moves up. The pending card
        // overrides the card style's background and border with local bindings, which outrank the
        // style setters. The closing NothingYet line binds the negation of HasBalance, so it
        // appears exactly when the pie is hidden.
        var overview = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsBalancePage"),
            Children =
            {
                new Border
                {
                    // In this two-column card the pie sits in the fixed 300-pixel column, and the
                    // text takes the rest, starting 16 pixels further in.
                    Classes = { "card" },
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("300,*"),
                        Children =
                        {
                            new PieChart
                            {
                                // Only the pie hides when HasBalance is false. The rows, session
                                // text and hint beside it stay visible.
                                [Grid.ColumnProperty] = 0,
                                [!PieChart.SeriesProperty] = new Binding("BalanceSeries"),
                                [!Visual.IsVisibleProperty] = new Binding("HasBalance")
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Margin = new Thickness(16, 0, 0, 0),
                                Children =
                                {
                                    CardTitle("StatsTabBalance"),
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("BalanceRows"),
                                        ItemTemplate = new FuncDataTemplate<StatRow>((row, _) => CreateBalanceRow(row))
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "faint" },
                                        [!TextBlock.TextProperty] = new Binding("SessionsText"),
                                        Margin = new Thickness(0, 10, 0, 0)
                                    },
                                    WithText(new TextBlock
                                    {
                                        Classes = { "faint" },
                                        TextWrapping = TextWrapping.Wrap,
                                        Margin = new Thickness(0, 4, 0, 0)
                                    }, TextBlock.TextProperty, "StatsBalanceHint")
                                }
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasPending"),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanWarnSoft"),
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("TordavanWarn"),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("PendingHint"),
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TordavanText")
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasHistory"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsFreedPerMonth"),
                            Chart("HistorySeries", "HistoryAxis", "ByteAxis")
                        }
                    }
                },
                NothingYet("!HasBalance")
            }
        };

        // The collection page is shown for IsCollectionPage. Every card except the SpanText and
        // ForeignText card binds its own Has... flag, so that card shows whenever the page does.
        // Unlike the other three pages, this one has no NothingYet line.
        var libraries = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsCollectionPage"),
            Children =
            {
                new Border
                {
                    // This list and the format list further down both hold StatRow items but use
                    // different templates, CreateLibraryRow and CreateFormatRow.
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasAllLibraries"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsAllLibrariesTitle"),
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("AllLibrariesText"),
                                Classes = { "h2" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 2, 0, 8)
                            },
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("AllFormatRows"),
                                ItemTemplate = new FuncDataTemplate<StatRow>((row, _) => CreateLibraryRow(row))
                            },
                            WithText(new TextBlock
                            {
                                Classes = { "faint" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 8, 0, 0)
                            }, TextBlock.TextProperty, "StatsAllLibrariesHint")
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                // The h2 class makes this the card's lead text in place of a
                                // CardTitle. Wrapping lets long text break instead of widening the
                                // column.
                                [!TextBlock.TextProperty] = new Binding("SpanText"),
                                Classes = { "h2" },
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ForeignText"),
                                Classes = { "faint" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 6, 0, 0)
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasYears"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsPerYear"),
                            Chart("YearSeries", "YearAxis", "CountAxis")
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasFormats"),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("300,*"),
                        Children =
                        {
                            new PieChart
                            {
                                // Unlike the balance pie, this pie has no visibility binding of
                                // its own. The whole card is hidden through HasFormats instead.
                                [Grid.ColumnProperty] = 0,
                                [!PieChart.SeriesProperty] = new Binding("FormatSeries")
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Margin = new Thickness(16, 0, 0, 0),
                                Children =
                                {
                                    CardTitle("StatsFormats"),
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("FormatRows"),
                                        ItemTemplate = new FuncDataTemplate<StatRow>((row, _) => CreateFormatRow(row))
                                    }
                                }
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasCameras"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsCameras"),
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("CameraRows"),
                                ItemTemplate = new FuncDataTemplate<StatRow>((row, _) => CreateCameraRow(row))
                            }
                        }
                    }
                }
            }
        };

        // The cleanup page is shown for IsCleanupPage. It repeats the pie-plus-rows layout of the
        // balance card, with a hotspots list below and a NothingYet line bound to the negation of
        // HasGroups.
        var groups = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsCleanupPage"),
            Children =
            {
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasGroups"),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("300,*"),
                        Children =
                        {
                            new PieChart
                            {
                                // When HasGroups is false, this pie and its rows hide together
                                // with the card, which is also when the NothingYet line at the end
                                // of the page appears.
                                [Grid.ColumnProperty] = 0,
                                [!PieChart.SeriesProperty] = new Binding("GroupSeries")
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Margin = new Thickness(16, 0, 0, 0),
                                Children =
                                {
                                    CardTitle("StatsByGroupKind"),
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("GroupRows"),
                                        ItemTemplate = new FuncDataTemplate<StatRow>((row, _) => CreateGroupKindRow(row))
                                    }
                                }
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasHotspots"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsHotspots"),
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("HotspotRows"),
                                ItemTemplate = new FuncDataTemplate<StatRow>((row, _) => CreateHotspotRow(row))
                            }
                        }
                    }
                },
                NothingYet("!HasGroups")
            }
        };

        // The habits page is shown for IsHabitsPage. The closing hint binds HasHabits and
        // NothingYet binds !HasHabits, so exactly one of those two lines shows. The four chart
        // cards each hide by their own flag, and three of them share the CountAxis property for
        // their Y axes.
        var habits = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsHabitsPage"),
            Children =
            {
                new Border
                {
                    // The hint's top margin of -6 pulls it up under the card title, whose bottom
                    // margin is 10, leaving a 4-pixel gap. Its own bottom margin of 10 restores
                    // the usual space before the chart.
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasFocal"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsFocalLength"),
                            WithText(new TextBlock
                            {
                                Classes = { "faint" },
                                Margin = new Thickness(0, -6, 0, 10)
                            }, TextBlock.TextProperty, "StatsFocalHint"),
                            Chart("FocalSeries", "FocalAxis", "CountAxis")
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasIso"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsIso"),
                            Chart("IsoSeries", "IsoAxis", "CountAxis")
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasAperture"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsAperture"),
                            Chart("ApertureSeries", "ApertureAxis", "CountAxis")
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("HasHours"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            CardTitle("StatsTimeOfDay"),
                            WithText(new TextBlock
                            {
                                Classes = { "faint" },
                                Margin = new Thickness(0, -6, 0, 10)
                            }, TextBlock.TextProperty, "StatsTimeOfDayHint"),
                            Chart("HourSeries", "HourAxis", "CountAxis")
                        }
                    }
                },
                WithText(new TextBlock
                {
                    Classes = { "faint" },
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4),
                    [!Visual.IsVisibleProperty] = new Binding("HasHabits")
                }, TextBlock.TextProperty, "StatsHabitsHint"),
                NothingYet("!HasHabits")
            }
        };

        // Row 2 takes all remaining height and scrolls. A Panel lays out all its children in the
        // same area, so which page shows depends entirely on the four visibility bindings; two
        // true flags at once would draw both pages over each other.
        var body = new ScrollViewer
        {
            [Grid.RowProperty] = 2,
            Content = new Panel
            {
                Margin = new Thickness(16, 16, 16, 4),
                Children = { overview, libraries, groups, habits }
            }
        };

        // The button sits in the footer's Auto column, sized to its text. The note in the star
        // column takes the remaining width and wraps within it.
        var resetButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "quiet" }
        };
        // The button is subscribed to a handler directly rather than bound to a command, so the
        // reset action runs in the window's own OnResetStatistics.
        resetButton.Click += OnResetStatistics;
        // WithText accepts any AvaloniaObject and property, so the same key lookup fills both the
        // button's content and its tooltip.
        WithText(resetButton, ContentControl.ContentProperty, "StatsResetTitle");
        WithText(resetButton, ToolTip.TipProperty, "StatsResetHint");

        // Row 3 shares the header's TordavanChrome background, so the scrolling body is framed
        // between two bars of the same colour.
        var footer = new Border
        {
            [Grid.RowProperty] = 3,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TordavanChrome"),
            Padding = new Thickness(24, 10, 24, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    WithText(new TextBlock
                    {
                        [Grid.ColumnProperty] = 0,
                        Classes = { "faint" },
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    }, TextBlock.TextProperty, "StatsLocalOnly"),
                    resetButton
                }
            }
        };

        // Row heights Auto, Auto, star, Auto give the header, tabs and footer their natural height
        // and the body whatever is left. At the minimum height of 520, the three Auto rows are
        // measured first and the body scrolls in the remainder.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Children = { header, tabs, body, footer }
        };
    }

    /// <summary>
    /// Combines the key lookup with the cardTitle class, so every card heading gets the same size,
    /// weight and spacing.
    /// </summary>
    private static TextBlock CardTitle(string key) =>
        WithText(new TextBlock { Classes = { "cardTitle" } }, TextBlock.TextProperty, key);

    /// <summary>
    /// The parameter is a binding path, not a text key. A leading ! makes Avalonia bind the negated
    /// boolean, so NothingYet("!HasGroups") shows when HasGroups is false. The text itself always
    /// comes from the StatsNothingYet key.
    /// </summary>
    private static TextBlock NothingYet(string visibility) =>
        WithText(new TextBlock
        {
            Classes = { "faint" },
            [!Visual.IsVisibleProperty] = new Binding(visibility),
            Margin = new Thickness(4, 8, 4, 8)
        }, TextBlock.TextProperty, "StatsNothingYet");

    /// <summary>
    /// Binds series and both axes by property name on the DataContext. The Y-axes name can be
    /// shared, as "CountAxis" is, across charts that plot counts.
    /// </summary>
    private static CartesianChart Chart(string series, string xAxes, string yAxes) => new CartesianChart
    {
        [!CartesianChart.SeriesProperty] = new Binding(series),
        [!CartesianChart.XAxesProperty] = new Binding(xAxes),
        [!CartesianChart.YAxesProperty] = new Binding(yAxes)
    };

    /// <summary>
    /// Returns the target so it can be used inline in collection initializers, as most callers here
    /// do.
    /// </summary>
    private static T WithText<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // ProvideValue is called outside XAML loading with no service provider, so the extension
        // is used only for the value it yields for the key.
        var value = new TextExtension(key).ProvideValue(null!);
        // An IBinding is attached so the property keeps following its source. Any other value,
        // such as a plain string, is set once and does not change afterwards.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }
}
