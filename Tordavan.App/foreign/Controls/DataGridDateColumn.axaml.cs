/*
 * Code-behind for a date column control that loads its XAML and exposes a header string and two
 * sort flags as styled properties for its layout to bind. This class reads none of them.
 */
using Avalonia;
using Avalonia.Controls;

namespace Tordavan.App.Controls;

public partial class DataGridDateColumn : UserControl
{
    /// <summary>
    /// No default is registered, so Header is null until set, whatever its declared type says.
    /// </summary>
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<DataGridDateColumn, string>(nameof(Header));
    public static readonly StyledProperty<bool> IsSortedProperty =
        AvaloniaProperty.Register<DataGridDateColumn, bool>(nameof(IsSorted));
    public static readonly StyledProperty<bool> IsSortedDescProperty =
        AvaloniaProperty.Register<DataGridDateColumn, bool>(nameof(IsSortedDesc));

    public string Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public bool IsSorted { get => GetValue(IsSortedProperty); set => SetValue(IsSortedProperty, value); }
    public bool IsSortedDesc { get => GetValue(IsSortedDescProperty); set => SetValue(IsSortedDescProperty, value); }

    public DataGridDateColumn()
    {
        InitializeComponent();
    }
}
