/*
 * Declares the styled properties of a small bar chart: an optional integer series in Values and a
 * TordavanStatus in Status. This class only stores both values through the Avalonia property
 * system.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Tordavan.App.Converters;

namespace Tordavan.App.Controls;

public partial class MiniBarChart : UserControl
{
    public static readonly StyledProperty<int[]?> ValuesProperty =
        AvaloniaProperty.Register<MiniBarChart, int[]?>(nameof(Values));
    /// <summary>
    /// Until bound this holds default(TordavanStatus).
    /// </summary>
    public static readonly StyledProperty<TordavanStatus> StatusProperty =
        AvaloniaProperty.Register<MiniBarChart, TordavanStatus>(nameof(Status));

    public int[]? Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public TordavanStatus Status { get => GetValue(StatusProperty); set => SetValue(StatusProperty, value); }
}
