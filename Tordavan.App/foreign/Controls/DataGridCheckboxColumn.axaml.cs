/*
 * Code-behind for a checkbox column control that loads its XAML and exposes one styled boolean,
 * AllChecked, false until set, for bindings and styles.
 */
using Avalonia;
using Avalonia.Controls;

namespace Tordavan.App.Controls;

public partial class DataGridCheckboxColumn : UserControl
{
    public static readonly StyledProperty<bool> AllCheckedProperty =
        AvaloniaProperty.Register<DataGridCheckboxColumn, bool>(nameof(AllChecked));

    public bool AllChecked { get => GetValue(AllCheckedProperty); set => SetValue(AllCheckedProperty, value); }

    public DataGridCheckboxColumn()
    {
        InitializeComponent();
    }
}
