using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Selvodor.Client.Licensing;
using Tordavan.App.Localization;
using Tordavan.App.Services;
using Tordavan.Core.Localization;

namespace Tordavan.App.ViewModels;

/// <summary>What the About window shows: version, runtime, library, licence and device.</summary>
public sealed partial class AboutViewModel : ObservableObject
{
    private readonly LicenseService? _license;

    public AboutViewModel(string libraryPath)
    {
        LibraryPath = libraryPath;
        if (LicensingEnabled) _license = TordavanLicensing.Create();
    }

    public string Version { get; } = (typeof(AboutViewModel).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(AboutViewModel).Assembly.GetName().Version?.ToString() ?? "0.1.0");

    public string Framework { get; } = "Avalonia " + typeof(Avalonia.Application).Assembly.GetName().Version?.ToString(3);

    public string Runtime { get; } = $"{RuntimeInformation.FrameworkDescription} · {RuntimeInformation.RuntimeIdentifier}";

    public string LibraryPath { get; }

    public bool LicensingEnabled => TordavanLicensing.IsConfigured;

    /// <summary>The licence state in words, read from what is stored (no network).</summary>
    public string LicenseStatus
    {
        get
        {
            if (_license is null) return "";
            var status = _license.Evaluate();
            var text = Loc.Text("LicenseState" + status.State);
            return status.State switch
            {
                LicenseState.Licensed when status.Info is { } info => string.Format(text, NumberFormat.Date(info.ExpiresAt.LocalDateTime)),
                LicenseState.ProvisionalOffline => string.Format(text, Math.Max(0, (int)Math.Ceiling(status.RunwayRemaining.TotalDays))),
                _ => text,
            };
        }
    }

    public string DeviceId => _license?.DeviceId ?? "";

    [ObservableProperty] private string? _message;

    /// <summary>What support needs, as plain lines for the clipboard.</summary>
    public string Diagnostics => string.Join(Environment.NewLine,
        "Tordavan " + Version,
        Framework,
        Runtime,
        RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture,
        "Library: " + LibraryPath,
        "License: " + LicenseStatus,
        "Device: " + DeviceId,
        "Language: " + AppLanguage.Current);

    /// <summary>Takes a licence file handed over on this machine and says what came of it.</summary>
    public void ImportLicense(string path)
    {
        if (_license is null) return;
        string content;
        try
        {
            content = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Message = Loc.Text("LicenseImportUnreadable");
            return;
        }
        Message = Loc.Text("LicenseImport" + _license.Import(content, out _));
        OnPropertyChanged(nameof(LicenseStatus));
    }

    /// <summary>Re-reads the texts after a change of language.</summary>
    public void RefreshText()
    {
        OnPropertyChanged(nameof(LicenseStatus));
        Message = null;
    }
}
