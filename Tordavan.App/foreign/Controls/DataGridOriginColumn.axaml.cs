/*
 * Code-behind for an origin column control that loads its XAML and exposes a header text and two
 * sort flags as styled properties. This class only stores them; the bound layout decides what they
 * show.
 */
using Avalonia;
using Avalonia.Controls;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Controls;

public partial class DataGridOriginColumn : UserControl
{
    /// <summary>
    /// Header has no registered default and so holds null until it is assigned.
    /// </summary>
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<DataGridOriginColumn, string>(nameof(Header));
    public static readonly StyledProperty<bool> IsSortedProperty =
        AvaloniaProperty.Register<DataGridOriginColumn, bool>(nameof(IsSorted));
    public static readonly StyledProperty<bool> IsSortedDescProperty =
        AvaloniaProperty.Register<DataGridOriginColumn, bool>(nameof(IsSortedDesc));

    public string Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public bool IsSorted { get => GetValue(IsSortedProperty); set => SetValue(IsSortedProperty, value); }
    public bool IsSortedDesc { get => GetValue(IsSortedDescProperty); set => SetValue(IsSortedDescProperty, value); }

    public DataGridOriginColumn()
    {
        InitializeComponent();
    }
}
