/*
 * Starts the desktop app. It runs the Velopack hook first, saves the system UI culture, and makes
 * invariant culture the thread default. It then routes unhandled and unobserved task exceptions
 * into an append-only crash log beside the database. Finally it starts Avalonia with font
 * fallbacks ordered by the stored or detected language.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Tordavan.Core.Localization;
using Tordavan.Core.Settings;
using Tordavan.Core.Storage;
using Velopack;

namespace Tordavan.App;

internal sealed class Program
{
    // COM muss vor jedem UI-Start auf STA sein.
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before any app state is set up, so Velopack can handle its install and update hooks
        // first.
        VelopackApp.Build().Run();

        // The user's culture is captured before the defaults become invariant, so language
        // detection still sees it while formatting stays culture-independent.
        AppLanguage.SystemCulture = CultureInfo.CurrentUICulture.Name;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log(e.ExceptionObject as Exception, "unbehandelt");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log(e.Exception, "Task");
            // Marks the exception as handled after logging so it does not escalate further.
            e.SetObserved();
        };
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception error)
        {
            Log(error, "Start");
            // Rethrows so a startup failure still ends the process after it is logged.
            throw;
        }
    }

    internal static void Log(Exception? error, string source)
    {
        // A null argument writes nothing, for example when the unhandled object is not an
        // Exception.
        if (error is null) return;
        // Only IO, access and argument errors are swallowed; other exceptions still propagate.
        try
        {
            string? folder = Path.GetDirectoryName(TordavanDatabase.DefaultPath());
            if (string.IsNullOrEmpty(folder)) return;
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "absturz.log"),
                $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({source}) ==={Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Der Absturz gehört in die Protokolldatei, nicht in das Programm.
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(Schriftrueckfall())
            .LogToTrace();

    private static FontManagerOptions Schriftrueckfall()
    {
        // Japanese puts the JP font first, and every other language puts SC first. Devanagari is
        // always appended last, giving three fallbacks.
        var reihenfolge = (AppSettings.StoredLanguage() ?? AppLanguage.Detect())
            switch
            {
                Language.Japanese => new[] { "Noto Sans JP", "Noto Sans SC" },
                _ => new[] { "Noto Sans SC", "Noto Sans JP" },
            };
        return new FontManagerOptions
        {
            FontFallbacks = reihenfolge
                .Select(name => new FontFallback
                {
                    FontFamily = new FontFamily("avares://Tordavan.App/Assets/Fonts#" + name),
                })
                .Append(new FontFallback
                {
                    FontFamily = new FontFamily("avares://Tordavan.App/Assets/Fonts#Noto Sans Devanagari"),
                })
                .ToList(),
        };
    }
}
