/*
 * Code-behind for a column header control that loads its XAML and offers HeaderText plus IsSorted
 * and IsSortedDesc as styled properties for its template to bind. Nothing in this class acts on
 * those values or handles input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;

namespace Tordavan.App.Controls;

public partial class DataGridIconHeader : UserControl
{
    /// <summary>
    /// Registered without a default, so HeaderText starts as null.
    /// </summary>
    public static readonly StyledProperty<string> HeaderTextProperty =
        AvaloniaProperty.Register<DataGridIconHeader, string>(nameof(HeaderText));

    public static readonly StyledProperty<bool> IsSortedProperty =
        AvaloniaProperty.Register<DataGridIconHeader, bool>(nameof(IsSorted));

    public static readonly StyledProperty<bool> IsSortedDescProperty =
        AvaloniaProperty.Register<DataGridIconHeader, bool>(nameof(IsSortedDesc));

    public string HeaderText { get => GetValue(HeaderTextProperty); set => SetValue(HeaderTextProperty, value); }
    public bool IsSorted { get => GetValue(IsSortedProperty); set => SetValue(IsSortedProperty, value); }
    public bool IsSortedDesc { get => GetValue(IsSortedDescProperty); set => SetValue(IsSortedDescProperty, value); }

    public DataGridIconHeader()
    {
        InitializeComponent();
    }
}
