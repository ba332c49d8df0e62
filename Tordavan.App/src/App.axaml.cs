using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Tordavan.App.Services;
using Tordavan.App.ViewModels;
using Tordavan.App.Views;
using Tordavan.Core.Localization;
using Tordavan.Core.Settings;

namespace Tordavan.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The language window, the splash and the register window each close before the next
            // stage: only an explicit shutdown or the main window's close ends the program.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Start(desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    // An error of the start reaches the dispatcher, and so Program's log, instead of vanishing.
    private static async void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (!await StartAsync(desktop)) desktop.Shutdown();
    }

    /// <summary>Language, splash, licence gate, then the main window; false when the gate refuses.</summary>
    internal static async Task<bool> StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        await UseLanguageAsync(desktop);
        var splash = new SplashWindow();
        splash.Show();
        if (!await LicenseGate.PassesAsync(desktop))
        {
            splash.Close();
            return false;
        }
        await ShowMainWindowAsync(desktop, splash);
        return true;
    }

    /// <summary>The stored language; on a first start the language window asks and the choice is stored.</summary>
    internal static async Task UseLanguageAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (AppSettings.StoredLanguage() is { } stored)
        {
            AppLanguage.Current = stored;
            return;
        }
        var model = new LanguageChooserViewModel(AppLanguage.Detect());
        AppLanguage.Current = model.Chosen;
        var window = new LanguageWindow { DataContext = model };
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        desktop.MainWindow = window;
        window.Show();
        await closed.Task;
        AppSettings.StoreLanguage(model.Chosen);
        AppLanguage.Current = model.Chosen;
    }

    /// <summary>
    /// What comes after the licence gate, and only then: open the library and show the main window.
    /// </summary>
    public static async Task<MainWindow> ShowMainWindowAsync(IClassicDesktopStyleApplicationLifetime? desktop, SplashWindow? splash = null)
    {
        splash?.ReportLibrary();
        var library = new LibraryService();
        await library.OpenAsync();
        var model = new MainWindowViewModel(library);
        // The groups the library already holds, read while the splash is still up.
        await model.LoadAsync();
        var window = new MainWindow { DataContext = model };
        window.Closed += (_, _) =>
        {
            model.Dispose();
            library.Dispose();
        };
        if (desktop is not null)
        {
            desktop.MainWindow = window;
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        window.Show();
        splash?.Close();
        return window;
    }
}
