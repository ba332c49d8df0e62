/*
 * Avalonia window whose constructor only builds its controls from the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Tordavan.App.Managers;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

public partial class StatisticsWindow : Window
{
    public StatisticsWindow()
    {
        // Markup-defined controls exist only after this call.
        InitializeComponent();
    }
}
