/*
 * Declares the optional integer series of a small line chart as the styled property Values, null
 * until set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Tordavan.App.Converters;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Controls;

public partial class MiniLineChart : UserControl
{
    public static readonly StyledProperty<int[]?> ValuesProperty =
        AvaloniaProperty.Register<MiniLineChart, int[]?>(nameof(Values));

    public int[]? Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
}
