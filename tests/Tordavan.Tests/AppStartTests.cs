/*
 * Headless UI tests that drive the program's start: the first-run language window, the licence
 * registration window talking to a local HTTP listener that refuses every key, and the About
 * window's details, licence import and clipboard copy. Each test points the library path variable
 * at a fresh temp folder through UseTempLibrary. Dispose puts back the two environment variables
 * and the current language that were captured when the instance was built. Helpers find buttons by
 * style class, raise their click after flushing the dispatcher, and poll until a window or message
 * appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Tordavan.App.Localization;
using Tordavan.App.ViewModels;
using Tordavan.App.Views;
using Tordavan.Core.Localization;
using Tordavan.Core.Settings;
using Xunit;
using AppClass = Tordavan.App.App;

namespace Tordavan.Tests;

/// <summary>
/// Name is both the collection's definition and its membership, so this class forms a collection of
/// its own.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
[Collection(Name)]
public class AppStartTests : IDisposable
{
    // The tests point TORDAVAN_DB and TORDAVAN_LICENSE_URL at temp places; no other test runs meanwhile.
    private const string Name = "AppStart";
    /// <summary>
    /// xUnit builds a new instance for each test, so these captured values are the state from
    /// before that test, and Dispose restores them after it.
    /// </summary>
    private readonly string? _db = Environment.GetEnvironmentVariable("TORDAVAN_DB");
    private readonly string? _url = Environment.GetEnvironmentVariable("TORDAVAN_LICENSE_URL");
    private readonly Language _language = AppLanguage.Current;

    public void Dispose()
    {
        // Setting a variable to null removes it, so a variable that was absent before the test is
        // absent again afterwards.
        Environment.SetEnvironmentVariable("TORDAVAN_DB", _db);
        Environment.SetEnvironmentVariable("TORDAVAN_LICENSE_URL", _url);
        AppLanguage.Current = _language;
    }

    [AvaloniaFact]
    public async Task FirstStartAsksForTheLanguageAndKeepsTheChoice()
    {
        UseTempLibrary();
        // With OnExplicitShutdown, closing a window does not end the lifetime, so the same
        // lifetime can be reused for the second start further down.
        var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The task is left pending: the language window is already MainWindow when the call
        // returns, and the task completes only after the choice is made through the UI below.
        var start = AppClass.UseLanguageAsync(desktop);
        var window = Assert.IsType<LanguageWindow>(desktop.MainWindow);
        // Running the queued dispatcher jobs lets layout and bindings build the radio buttons
        // before the visual tree is searched.
        Dispatcher.UIThread.RunJobs();

        var radios = window.GetVisualDescendants().OfType<RadioButton>().ToList();
        // The window offers exactly one radio button per Language value.
        Assert.Equal(Enum.GetValues<Language>().Length, radios.Count);
        var japanese = radios.Single(r => ((LanguageChoice)r.DataContext!).Language == Language.Japanese);
        // Runs the radio's bound command directly, and the next assertion checks that the radio's
        // checked state follows that selection.
        japanese.Command!.Execute(japanese.CommandParameter);
        Assert.True(japanese.IsChecked);
        // Confirming with the primary button lets the pending start task finish.
        Click(window, "primary");
        await start;

        // The choice is both written to the stored settings and applied as the current language.
        Assert.Equal(Language.Japanese, AppSettings.StoredLanguage());
        Assert.Equal(Language.Japanese, AppLanguage.Current);
        // A new splash window's status equals the Strings entry, which now resolves in the chosen
        // language.
        var splash = new SplashWindow();
        splash.ReportLibrary();
        Assert.Equal(Strings.SplashLibrary, splash.Model.Status);

        // A later start reads the stored choice and asks nothing.
        AppLanguage.Current = Language.English;
        // Clearing MainWindow lets the assertion below show that the second start opened no
        // language window.
        desktop.MainWindow = null;
        await AppClass.UseLanguageAsync(desktop);
        Assert.Null(desktop.MainWindow);
        Assert.Equal(Language.Japanese, AppLanguage.Current);
    }

    [AvaloniaFact]
    public async Task WithoutLicenceTheRegisterWindowSendsOnlyAcceptedKeysAndQuitEndsTheProgram()
    {
        UseTempLibrary();
        AppSettings.StoreLanguage(Language.English);
        // Every request gets a 404 with this message in a JSON body, and the server's request
        // counter shows whether the register window reached it.
        using var server = new RefusingServer("This key is not known here.");
        Environment.SetEnvironmentVariable("TORDAVAN_LICENSE_URL", server.Address);
        // The real lifetime's Shutdown ends the dispatcher; App calls it when StartAsync says no.
        var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // StartAsync is not awaited here; WaitFor polls because the register window becomes
        // MainWindow only after asynchronous start-up steps.
        var run = AppClass.StartAsync(desktop);
        var window = Assert.IsType<RegisterWindow>(await WaitFor(() => desktop.MainWindow as RegisterWindow));
        var model = Assert.IsType<RegisterViewModel>(window.DataContext);
        Dispatcher.UIThread.RunJobs();

        // With the terms not accepted, the primary button is disabled, and even running the
        // command directly sends nothing to the server.
        model.LicenseKey = "TORDAVAN-AAAA-BBBB-CCCC";
        Assert.False(Button(window, "primary").IsEffectivelyEnabled);
        await model.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(0, server.Requests);

        model.TermsAccepted = true;
        Assert.True(Button(window, "primary").IsEffectivelyEnabled);
        // Once the terms are accepted, exactly one request goes out and the server's message
        // becomes the status text.
        await model.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(1, server.Requests);
        Assert.Equal("This key is not known here.", model.StatusMessage);
        Dispatcher.UIThread.RunJobs();
        // The message has to appear in a visible TextBlock, not only in the view model.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == model.StatusMessage && t.IsVisible);

        // The quiet-class button quits: StartAsync returns false and every window is closed, yet
        // MainWindow still points at the register window.
        Click(window, "quiet");
        Assert.False(await run);
        Assert.Empty(desktop.Windows);
        Assert.IsType<RegisterWindow>(desktop.MainWindow);
    }

    [AvaloniaFact]
    public async Task AboutShowsTheInstallationRefusesAForeignFileAndCopiesDiagnostics()
    {
        // The About model gets the library.db path inside the temp folder that TORDAVAN_DB now
        // names.
        var library = Path.Combine(UseTempLibrary(), "library.db");
        var model = new AboutViewModel(library);
        var window = new AboutWindow { DataContext = model };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var shown = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(model.Version, shown);
        Assert.Contains(library, shown);
        // A new temp library has no licence, so the unlicensed state text is shown.
        Assert.Contains(Loc.Text("LicenseStateUnlicensed"), shown);
        Assert.False(string.IsNullOrEmpty(model.DeviceId));
        Assert.Contains(model.DeviceId, shown);

        // A plain text file passed to ImportLicense ends in a message set on the model.
        var notALicence = Path.Combine(Path.GetDirectoryName(library)!, "notes.txt");
        File.WriteAllText(notALicence, "just some notes");
        model.ImportLicense(notALicence);
        Assert.Equal(Loc.Text("LicenseImportNotALicenseFile"), model.Message);

        // More than one button carries the quiet class, so the localized caption picks out the
        // copy-diagnostics button.
        Click(window, "quiet", Loc.Text("AboutCopyDiagnostics"));
        // WaitFor needs a non-null reference result, so the probe returns an empty string once the
        // copied message appears, and null until then.
        await WaitFor(() => model.Message == Strings.AboutCopied ? "" : null);
        var copied = await window.Clipboard!.GetTextAsync();
        Assert.Equal(model.Diagnostics, copied);
        Assert.Contains(library, copied);
        Assert.Contains(model.DeviceId, copied);
        window.Close();
    }

    /// <summary>
    /// Each call creates a new uniquely named temp folder, points TORDAVAN_DB at library.db inside
    /// it, and returns the folder; nothing here deletes it.
    /// </summary>
    private static string UseTempLibrary()
    {
        var folder = Directory.CreateTempSubdirectory("tordavan-app-").FullName;
        Environment.SetEnvironmentVariable("TORDAVAN_DB", Path.Combine(folder, "library.db"));
        return folder;
    }

    /// <summary>
    /// Returns the first button whose Classes contain cls and, when content is given, whose Content
    /// equals it; First throws if none matches.
    /// </summary>
    private static Button Button(Window window, string cls, string? content = null) =>
        window.GetVisualDescendants().OfType<Button>()
            .First(b => b.Classes.Contains(cls) && (content is null || Equals(b.Content, content)));

    private static void Click(Window window, string cls, string? content = null)
    {
        // Pending jobs are run first so the visual tree is current before the button lookup; the
        // click is then raised as a routed event, with no pointer input.
        Dispatcher.UIThread.RunJobs();
        Button(window, cls, content).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>
    /// Polls up to 200 times with 25 ms pauses, about 5 seconds in all, running dispatcher jobs
    /// each round, and returns the first non-null probe result; otherwise it throws
    /// TimeoutException.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
            await Task.Delay(25);
        }
        throw new TimeoutException();
    }

    /// <summary>A licence server on this machine that refuses every request, as the stand-in does.</summary>
    private sealed class RefusingServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private int _requests;

        public RefusingServer(string message)
        {
            // Port 0 makes the operating system pick a free loopback port, which is read and then
            // released so HttpListener can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            // Doubled braces in the interpolated string give literal JSON braces; the body is
            // built once and sent for every request.
            var body = Encoding.UTF8.GetBytes($"{{\"code\":\"unknown_key\",\"message\":\"{message}\"}}");
            // The loop runs on the thread pool and handles requests one at a time until Dispose
            // aborts the listener, which makes GetContextAsync throw and ends the loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                    // The count is written on a pool thread and read by the test thread, so the
                    // Interlocked increment pairs with the Volatile.Read in Requests.
                    Interlocked.Increment(ref _requests);
                    context.Response.StatusCode = 404;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string Address { get; }
        public int Requests => Volatile.Read(ref _requests);
        public void Dispose() => _listener.Abort();
    }
}
