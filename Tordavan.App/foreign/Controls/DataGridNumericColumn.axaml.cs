/*
 * Code-behind for a numeric column control that loads its XAML and exposes Header, IsSorted and
 * IsSortedDesc as styled properties for its layout to bind. Both flags start false, and this class
 * reads none of the three.
 */
using Avalonia;
using Avalonia.Controls;

namespace Tordavan.App.Controls;

public partial class DataGridNumericColumn : UserControl
{
    /// <summary>
    /// No default is registered, so Header is null until a value is set.
    /// </summary>
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<DataGridNumericColumn, string>(nameof(Header));
    public static readonly StyledProperty<bool> IsSortedProperty =
        AvaloniaProperty.Register<DataGridNumericColumn, bool>(nameof(IsSorted));
    public static readonly StyledProperty<bool> IsSortedDescProperty =
        AvaloniaProperty.Register<DataGridNumericColumn, bool>(nameof(IsSortedDesc));

    public string Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public bool IsSorted { get => GetValue(IsSortedProperty); set => SetValue(IsSortedProperty, value); }
    public bool IsSortedDesc { get => GetValue(IsSortedDescProperty); set => SetValue(IsSortedDescProperty, value); }

    public DataGridNumericColumn()
    {
        InitializeComponent();
    }
}
