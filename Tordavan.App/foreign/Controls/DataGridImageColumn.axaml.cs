/*
 * Code-behind for an image column control that loads its XAML and exposes AnchorClient as a styled
 * string, null until set since no default is registered.
 */
using Avalonia;
using Avalonia.Controls;

namespace Tordavan.App.Controls;

public partial class DataGridImageColumn : UserControl
{
    public static readonly StyledProperty<string> AnchorClientProperty =
        AvaloniaProperty.Register<DataGridImageColumn, string>(nameof(AnchorClient));

    public string AnchorClient { get => GetValue(AnchorClientProperty); set => SetValue(AnchorClientProperty, value); }

    public DataGridImageColumn()
    {
        InitializeComponent();
    }
}
