/*
 * Decides at startup whether the desktop app may go on under licensing. An unconfigured setup
 * passes at once; otherwise a license is evaluated, and if it does not grant, a registration
 * window becomes the main window and the license is evaluated again after that window closes.
 * Every grant starts a background refresh. Exceptions matched by IsHarmless count as a pass at
 * each step.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Selvodor.Client.Licensing;
using Tordavan.App.ViewModels;
using Tordavan.App.Views;

namespace Tordavan.App.Services;

public static class LicenseGate
{
    public static async Task<bool> PassesAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (!TordavanLicensing.IsConfigured)
            return true;

        LicenseService license;
        try
        {
            license = TordavanLicensing.Create();
        }
        catch (Exception e) when (IsHarmless(e))
        {
            return true;
        }

        if (await GrantsAsync(license))
        {
            Renew(license);
            return true;
        }

        // The same service instance goes to the registration view model and is then re-evaluated
        // after the window closes.
        var register = new RegisterWindow { DataContext = new RegisterViewModel(license) };
        desktop.MainWindow = register;
        register.Show();
        register.Activate();

        await WhenClosed(register);

        if (!Grants(license))
            return false;

        Renew(license);
        return true;
    }

    private static async Task<bool> GrantsAsync(LicenseService license)
    {
        try
        {
            return (await license.EvaluateAsync()).Grants;
        }
        catch (Exception e) when (IsHarmless(e))
        {
            return true;
        }
    }

    private static bool Grants(LicenseService license)
    {
        try
        {
            return license.Evaluate().Grants;
        }
        catch (Exception e) when (IsHarmless(e))
        {
            return true;
        }
    }

    /// <summary>
    /// The task is discarded, so the caller never waits on the refresh or sees its result.
    /// </summary>
    private static void Renew(LicenseService license) => _ = Task.Run(async () =>
    {
        try { await license.RefreshIfDueAsync(); }
        catch (Exception e) when (IsHarmless(e)) { }
    });

    private static Task WhenClosed(Window window)
    {
        var closed = new TaskCompletionSource();
        // TrySetResult lets a repeated Closed event pass without throwing.
        window.Closed += (_, _) => closed.TrySetResult();
        return closed.Task;
    }

    /// <summary>
    /// Only these exception types are treated as a pass; any other exception propagates to the
    /// caller.
    /// </summary>
    private static bool IsHarmless(Exception e) =>
        e is System.IO.IOException
        or UnauthorizedAccessException
        or InvalidOperationException
        or System.Net.Http.HttpRequestException
        or TaskCanceledException;
}
