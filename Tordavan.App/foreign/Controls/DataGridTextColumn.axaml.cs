/*
 * Code-behind for a text column control that loads its XAML and exposes Header, IsSorted and
 * IsSortedDesc as styled properties. Both flags default to false, and this class only stores them.
 */
using Avalonia;
using Avalonia.Controls;

namespace Tordavan.App.Controls;

public partial class DataGridTextColumn : UserControl
{
    /// <summary>
    /// Without a registered default, Header is null until set.
    /// </summary>
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<DataGridTextColumn, string>(nameof(Header));
    public static readonly StyledProperty<bool> IsSortedProperty =
        AvaloniaProperty.Register<DataGridTextColumn, bool>(nameof(IsSorted));
    public static readonly StyledProperty<bool> IsSortedDescProperty =
        AvaloniaProperty.Register<DataGridTextColumn, bool>(nameof(IsSortedDesc));

    public string Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public bool IsSorted { get => GetValue(IsSortedProperty); set => SetValue(IsSortedProperty, value); }
    public bool IsSortedDesc { get => GetValue(IsSortedDescProperty); set => SetValue(IsSortedDescProperty, value); }

    public DataGridTextColumn()
    {
        InitializeComponent();
    }
}
