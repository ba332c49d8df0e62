using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Tordavan.App.ViewModels;
using Tordavan.Core.Localization;
using Tordavan.Core.Model;

namespace Tordavan.App.Views;

/// <summary>The settings panel's lists, the libraries, the browser, and the about and statistics windows.</summary>
public partial class MainWindow : Window
{
    /// <summary>A file to write (a new library, a backup); the save picker asks when this is not set (tests set it).</summary>
    internal Func<string, Task<string?>>? PickFile { get; set; }

    /// <summary>A folder (the quarantine, a reorganisation's target); the folder picker asks when this is not set.</summary>
    internal Func<Task<string?>>? PickFolder { get; set; }

    private void ConnectSettingsLists()
    {
        var resources = new ResourceContext(this);
        MetricStyleList.ItemTemplate = new FuncDataTemplate<MetricStyleChoice>((_, _) => (Control)ItemTemplates.BuildMetricStyleItem(resources));
        LanguageList.ItemTemplate = new FuncDataTemplate<LanguageChoice>((_, _) => (Control)ItemTemplates.BuildLanguageItem(resources));
        SettingsSectionList.ItemTemplate = CreateSelectableEntryTemplate();
        BrowseBoard.ItemsPanel = new FuncTemplate<Panel?>(BuildBrowseBoardItemsPanel);
        BrowseBoard.ItemTemplate = new FuncDataTemplate<GroupMemberViewModel>((_, _) => BuildMemberTile());
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Changed is static: the handler is detached when the window closes.
        AppLanguage.Changed += OnLanguageChanged;
    }

    protected override void OnClosed(EventArgs e)
    {
        AppLanguage.Changed -= OnLanguageChanged;
        base.OnClosed(e);
    }

    private void OnLanguageChanged()
    {
        (DataContext as MainWindowViewModel)?.RefreshText();
        // A tile words its texts once, when it is built, so the boards build their tiles anew.
        foreach (var board in new[] { TileBoard, FavoritesBoard, BrowseBoard })
            board.ItemTemplate = new FuncDataTemplate<GroupMemberViewModel>((_, _) => BuildMemberTile());
    }

    private Task<string?> PickFileAsync(string suggested) => PickFile is { } pick ? pick(suggested) : SaveFilePickerAsync(suggested);

    private async Task<string?> SaveFilePickerAsync(string suggested)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = suggested, DefaultExtension = "db" });
        return file?.TryGetLocalPath();
    }

    private async Task<string?> PickFolderAsync()
    {
        if (PickFolder is { } pick) return await pick();
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions());
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private async void OnNewLibrary(object? sender, RoutedEventArgs e) => _vm.NewLibraryCommand.Execute(await PickFileAsync("library.db"));

    private async void OnBackupLibrary(object? sender, RoutedEventArgs e)
    {
        if (await PickFileAsync($"{_vm.CurrentLibraryLabel}-backup.db") is { } path) await _vm.BackupLibraryCommand.ExecuteAsync(path);
    }

    private async void OnSwitchLibrary(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is LibraryEntry entry) await _vm.SwitchLibraryCommand.ExecuteAsync(entry);
    }

    private async void OnChooseQuarantine(object? sender, RoutedEventArgs e)
    {
        if (await PickFolderAsync() is { } path) _vm.QuarantineRoot = path;
    }

    private void OnReorganizeMove(object? sender, RoutedEventArgs e) => PlanReorganize(ActionKind.Relocate);

    private void OnReorganizeCopy(object? sender, RoutedEventArgs e) => PlanReorganize(ActionKind.Export);

    private async void PlanReorganize(ActionKind kind)
    {
        if (await PickFolderAsync() is { } target) await _vm.PlanReorganizeAsync(target, kind);
    }

    private void OnAbout(object? sender, RoutedEventArgs e) =>
        new AboutWindow { DataContext = new AboutViewModel(_vm.LibraryPath) }.Show(this);

    private async void OnStatistics(object? sender, RoutedEventArgs e) => await StatisticsWindow.OpenAsync(_vm.Library, this);
}
