/*
 * Code-behind for a status column control that loads its XAML and exposes a single styled Header
 * string, null until set.
 */
using Avalonia;
using Avalonia.Controls;

namespace Tordavan.App.Controls;

public partial class DataGridStatusColumn : UserControl
{
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<DataGridStatusColumn, string>(nameof(Header));

    public string Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

    public DataGridStatusColumn()
    {
        InitializeComponent();
    }
}
