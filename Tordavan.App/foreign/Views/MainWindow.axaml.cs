/*
 * Code-behind for the main window that adjusts its charts whenever the navigation service reports
 * a new current panel. Once a MainViewModel becomes the DataContext, two handlers are attached to
 * that service's PropertyChanged event. After a short delay, each handler hides the X axes of the
 * HP and strain charts if those content hosts currently hold a CartesianChart. The first handler
 * also restyles the timing-lights border and swaps its chart's series and axes, choosing by the
 * selected army subview. A static data template builds the view for each GroupMemberViewModel
 * through CreateGroupMemberView.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using Tordavan.App.Services;
using Tordavan.App.ViewModels;
using SkiaSharp;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so one template instance is shared by every window; the discard ignores the name
    /// scope argument the factory receives.
    /// </summary>
    private static readonly IDataTemplate GroupMemberTemplate =
        new FuncDataTemplate<GroupMemberViewModel>((member, _) => CreateGroupMemberView(member));

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Calls the base first, then wires handlers only when the new DataContext is a MainViewModel;
    /// any other value, including null, attaches nothing.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is MainViewModel vm)
        {
            // The lambda is async, so the event raiser does not wait for the delay or the chart
            // updates that follow it.
            vm.NavigationService.PropertyChanged += async (s, args) =>
            {
                if (args.PropertyName == nameof(NavigationService.CurrentPanel))
                {
                    // Wait for the Avalonia render loop to process the panel swap
                    await Task.Delay(30);

                    // The pattern match skips the update when the host is empty or holds a
                    // different control type.
                    if (CurrentHpChart.Content is CartesianChart chart)
                    {
                        chart.XAxes = [new Axis { IsVisible = false }];
                    }

                    if (CurrentStrainChart.Content is CartesianChart strainChart)
                    {
                        strainChart.XAxes = [new Axis { IsVisible = false }];
                    }

                    // Only applies when the host's content is a Border whose direct child is the
                    // chart; any other nesting leaves the timing chart untouched.
                    if (CurrentTimingLightsBorder.Content is Border border && border.Child is CartesianChart timingChart)
                    {
                        // On the MilitaryMap subview the border and chart lose their background
                        // and outline; every other subview gets an opaque dark panel with a
                        // one-pixel bottom rule.
                        if (vm.NavigationService.SelectedArmySubview == NavigationService.ArmyModuleSubview.MilitaryMap)
                        {
                            border.Background = Brushes.Transparent;
                            timingChart.Background = Brushes.Transparent;
                            border.BorderThickness = new Thickness(0);
                        }
                        else
                        {
                            border.Background = new SolidColorBrush(Color.FromArgb(240, 36, 38, 42));
                            border.BorderThickness = new Thickness(0,0,0,1);
                            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 60, 64, 68));
                            timingChart.Background = Brushes.Transparent;
                        }

                        // Subviews other than MilitaryMap and Timing get fixed placeholder data,
                        // while those two get empty series styled for live values.
                        if (vm.NavigationService.SelectedArmySubview != NavigationService.ArmyModuleSubview.MilitaryMap && vm.NavigationService.SelectedArmySubview != NavigationService.ArmyModuleSubview.Timing)
                        {
                            // Keeps the same three-series shape as the live branch: a step line
                            // followed by two columns.
                            timingChart.Series = new ISeries[]
                            {
                                new StepLineSeries<ObservablePoint> {
                                    // Each series holds a single point, and the step line has a
                                    // transparent stroke and no geometry, so only the two columns
                                    // at x = 36 with height 0.5 are drawn.
                                    Values = new[] { new ObservablePoint(0, 0) },
                                    Stroke = new SolidColorPaint(SKColors.Transparent),
                                    Fill = null,
                                    GeometrySize = 0
                                },
                                new ColumnSeries<ObservablePoint>
                                {
                                    Values = new[] { new ObservablePoint(36, 0.5) },
                                    Fill = new SolidColorPaint(new SKColor(0, 230, 255)),
                                    MaxBarWidth = 12,
                                    Padding = 0
                                },
                                new ColumnSeries<ObservablePoint>
                                {
                                    Values = new[] { new ObservablePoint(36, 0.5) },
                                    Fill = new SolidColorPaint(new SKColor(128, 0, 128, 255)),
                                    MaxBarWidth = 12,
                                    Padding = 0
                                }
                            };
                            // Both axes stay hidden; the positions only choose the edge each axis
                            // would sit on.
                            timingChart.XAxes = [new Axis { IsVisible = false, Position = LiveChartsCore.Measure.AxisPosition.End }];
                            timingChart.YAxes = [new Axis { IsVisible = false, Position = LiveChartsCore.Measure.AxisPosition.Start }];
                        }
                        else
                        {
                            // True only for the Timing subview; MilitaryMap reaches this branch
                            // with the flag false.
                            bool isSkirm = vm.NavigationService.SelectedArmySubview == NavigationService.ArmyModuleSubview.Timing;

                            // Series start with empty lists, so nothing is drawn until points are
                            // added to these collections.
                            timingChart.Series = new ISeries[]
                            {
                                new StepLineSeries<ObservablePoint>
                                {
                                    // White two-pixel line with no fill and no point markers.
                                    Values = new List<ObservablePoint>(),
                                    Stroke = new SolidColorPaint(new SKColor(255, 255, 255, 255)) { StrokeThickness = 2 },
                                    Fill = null,
                                    GeometrySize = 0
                                },
                                new ColumnSeries<ObservablePoint>
                                {
                                    Values = new List<ObservablePoint>(),
                                    Fill = new SolidColorPaint(new SKColor(255, 136, 0)),
                                    MaxBarWidth = 14,
                                    Padding = 0,
                                    ScalesXAt = 0,
                                    ScalesYAt = isSkirm ? 1 : 0
                                },
                                new ColumnSeries<ObservablePoint>
                                {
                                    Values = new List<ObservablePoint>(),
                                    Fill = new SolidColorPaint(new SKColor(60, 60, 60)),
                                    MaxBarWidth = 14,
                                    Padding = 0,
                                    ScalesXAt = 0,
                                    ScalesYAt = isSkirm ? 1 : 0
                                }
                            };

                            // MinStep keeps labelled X steps at least 10 units apart even though
                            // the axis is hidden.
                            timingChart.XAxes = [new Axis { IsVisible = false, MinStep = 10 }];
                            timingChart.YAxes = [
                                new Axis {
                                    // Timing fixes the Y range from -0.1 to 1.0, while MilitaryMap
                                    // caps it at 3.0 and leaves the minimum unset.
                                    IsVisible = false,
                                    MaxLimit = isSkirm ? 1.0 : 3.0,
                                    MinLimit = isSkirm ? -0.1 : null
                                }
                            ];
                        }
                    }
                }
            };


            // Second subscription to the same event, limited to hiding the X axes of the HP and
            // strain charts.
            vm.NavigationService.PropertyChanged += async (s, args) =>
            {
                if (args.PropertyName == nameof(NavigationService.CurrentPanel))
                {
                    // Wait for the Avalonia render loop to process the panel swap
                    await Task.Delay(30);

                    // Assigns a fresh hidden Axis array on every panel change, replacing whatever
                    // X axes the chart held before.
                    if (CurrentHpChart.Content is CartesianChart chart)
                    {
                        chart.XAxes = [new Axis { IsVisible = false }];
                    }

                    if (CurrentStrainChart.Content is CartesianChart strainChart)
                    {
                        strainChart.XAxes = [new Axis { IsVisible = false }];
                    }
                }
            };
        }
    }
}
