/*
 * Avalonia splash window that loads its XAML, binds to its own view model, and shows startup
 * progress by setting that model's status text.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Tordavan.App.ViewModels;
using Tordavan.Core.Localization;

namespace Tordavan.App.Views;

public partial class SplashWindow : Window
{
    public SplashViewModel Model { get; } = new SplashViewModel();

    public SplashWindow()
    {
        InitializeComponent();
        // Set after loading, so Model becomes the binding source for the XAML content.
        DataContext = Model;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    public void Report(string status) => Model.Status = status;
    public void ReportLibrary() => Report(Strings.SplashLibrary);
}
