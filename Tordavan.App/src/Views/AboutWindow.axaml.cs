/*
 * Code-behind for an About window that lets the user drag it, close it, copy diagnostics text to
 * the clipboard, pick a license file for the view model to import, and open a third-party notices
 * file with the system shell. Every handler reads the view model from DataContext and returns
 * early when it is missing. Language-change notifications are subscribed only while the window is
 * open.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Tordavan.App.ViewModels;
using Tordavan.Core.Localization;

namespace Tordavan.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow() => InitializeComponent();

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private AboutViewModel? Model => DataContext as AboutViewModel;

    private void OnChromePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window move drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnCopyDiagnostics(object? sender, RoutedEventArgs e)
    {
        // Model and Clipboard are read once so the null check and the later use see the same
        // objects.
        var model = Model;
        var clipboard = Clipboard;
        if (model is null || clipboard is null) return;
        try
        {
            await clipboard.SetTextAsync(model.Diagnostics);
            model.Message = Strings.AboutCopied;
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException) { }
    }

    private async void OnImportLicense(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null)
            return;

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.AboutLicenseImportTitle,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Strings.AboutLicenseImportFilter)
                {
                    Patterns = new[] { "*.keyfile", "*.json", "*.txt" },
                },
            },
        });

        if (files.Count == 0)
            return;

        // TryGetLocalPath gives null for picked items without a local file path, so such picks are
        // ignored.
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
            return;

        model.ImportLicense(path);
    }

    private void OnThirdParty(object? sender, RoutedEventArgs e)
    {
        // The notices file is looked for first beside the executable, then five directory levels
        // above it.
        string[] candidates =
        {
            Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.md"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "THIRD-PARTY-NOTICES.md"),
        };
        foreach (var path in candidates)
        {
            try
            {
                if (!File.Exists(path)) continue;
                Process.Start(new ProcessStartInfo(Path.GetFullPath(path)) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is IOException or
                                       InvalidOperationException or
                                       System.ComponentModel.Win32Exception) { }
            // Reached only for an existing file, so the search stops after the first file found,
            // even if launching it failed.
            break;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Changed is a static event, so the handler is removed in OnClosed to stop it from keeping
        // this closed window alive.
        AppLanguage.Changed += OnLanguageChanged;
    }

    protected override void OnClosed(EventArgs e)
    {
        AppLanguage.Changed -= OnLanguageChanged;
        base.OnClosed(e);
    }

    private void OnLanguageChanged() => (DataContext as AboutViewModel)?.RefreshText();
}
