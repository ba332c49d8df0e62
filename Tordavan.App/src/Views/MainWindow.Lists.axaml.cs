using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Platform.Storage;
using Tordavan.App.ViewModels;
using Tordavan.Core.Actions;

namespace Tordavan.App.Views;

/// <summary>The lists of the window, handed their builders, and the handlers the group row and the member tile attach.</summary>
public partial class MainWindow : Window
{
    private MainWindowViewModel _vm => (MainWindowViewModel)DataContext!;

    /// <summary>Where a group's report goes; the save picker asks when this is not set (tests set it).</summary>
    internal Func<GroupViewModel, Task<string?>>? PickReportPath { get; set; }

    /// <summary>Hands a file or folder to the system; the platform launcher when this is not set (tests set it).</summary>
    internal Func<FileSystemInfo, Task>? Launch { get; set; }

    private void ConnectLists()
    {
        ConnectSettingsLists();
        var resources = new ResourceContext(this);
        RootList.ItemTemplate = new FuncDataTemplate<RootFolderItem>((_, _) => (Control)BuildRootFolderItem(resources));
        WarningList.ItemTemplate = CreateWarningTemplate();
        GroupList.ItemsPanel = new FuncTemplate<Panel?>(BuildVirtualizingItemsPanel);
        TileBoard.ItemsPanel = new FuncTemplate<Panel?>(BuildTileBoardItemsPanel);
        TileBoard.ItemTemplate = new FuncDataTemplate<GroupMemberViewModel>((_, _) => BuildMemberTile());
        DetailList.ItemTemplate = new FuncDataTemplate<DetailRow>((_, _) => ListTemplates.BuildDetailRow());
    }

    /// <summary>Resolves the builders' resource lookups through this window, then the application.</summary>
    private sealed class ResourceContext(MainWindow window) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        public IEnumerable<object> Parents => Application.Current is { } app ? [window, app] : [window];

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    private async void OnAddFolder(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions());
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            await _vm.AddFolderCommand.ExecuteAsync(path);
    }

    // ── group row menu ──

    private static GroupViewModel? GroupOf(object? sender) => (sender as Control)?.DataContext as GroupViewModel;

    private void OnTriageGroup(object? sender, RoutedEventArgs e)
    {
        if (GroupOf(sender) is { } group)
            new TriageWindow(new TriageViewModel(group, _vm.Images, _vm.SaveFavorite)).Show(this);
    }

    private void OnDuelGroup(object? sender, RoutedEventArgs e) => OpenCompare(GroupOf(sender), null, duel: true);

    private void OnCompareGroupFromMenu(object? sender, RoutedEventArgs e) => OpenCompare(GroupOf(sender), null, duel: false);

    private void OpenCompare(GroupViewModel? group, GroupMemberViewModel? focus, bool duel)
    {
        if (group is not null)
            new CompareWindow { DataContext = new CompareViewModel(group, focus, _vm.Images, duel) }.Show(this);
    }

    /// <summary>The group's photos and their marks as CSV (CsvExport), to a file the person picks.</summary>
    private async void OnReportGroup(object? sender, RoutedEventArgs e)
    {
        if (GroupOf(sender) is not { } group) return;
        var path = await (PickReportPath ?? PickReportPathAsync)(group);
        if (path is not null) CsvExport.WriteSelection(path, [group.Group], group.SelectedIds.ToList());
    }

    private async Task<string?> PickReportPathAsync(GroupViewModel group)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = $"tordavan-group-{group.Id}.csv",
            DefaultExtension = "csv",
        });
        return file?.TryGetLocalPath();
    }

    private void OnMarkGroup(object? sender, RoutedEventArgs e) => GroupOf(sender)?.SelectAllButKeeperCommand.Execute(null);

    private void OnUnmarkGroup(object? sender, RoutedEventArgs e) => GroupOf(sender)?.SelectNoneCommand.Execute(null);

    // ── member tile ──

    private static GroupMemberViewModel? MemberOf(object? sender) => (sender as Control)?.DataContext as GroupMemberViewModel;

    private void OnMemberToggleRemoval(object? sender, RoutedEventArgs e)
    {
        if (MemberOf(sender) is { CanDecide: true } member) member.IsSelected = !member.IsSelected;
    }

    private async void OnMemberRestore(object? sender, RoutedEventArgs e)
    {
        if (MemberOf(sender) is { } member) await _vm.RestoreAsync(member);
    }

    private void OnMemberMakeKeeper(object? sender, RoutedEventArgs e) => _vm.KeepInsteadCommand.Execute(MemberOf(sender));

    private void OnMemberCompare(object? sender, RoutedEventArgs e)
    {
        if (MemberOf(sender) is not { } member) return;
        // On the keeper the menu reads "compare the group" (CompareMenuHeader).
        OpenCompare(_vm.Groups.FirstOrDefault(g => g.Members.Contains(member)), member.IsKeeper ? null : member, duel: false);
    }

    private void OnMemberViewLarge(object? sender, RoutedEventArgs e)
    {
        if (MemberOf(sender) is { } member) OpenMemberLarge(member);
    }

    private void SelectMember(GroupMemberViewModel member) => _vm.Inspect(member);

    /// <summary>"View large": the photo in the system's own viewer; no window of this program shows one photo alone.</summary>
    private void OpenMemberLarge(GroupMemberViewModel member)
    {
        if (MemberFilePath(member) is { } path) _ = LaunchAsync(new FileInfo(path));
    }

    /// <summary>The member's file while it is still in place.</summary>
    private static string? MemberFilePath(GroupMemberViewModel member) =>
        member.IsPresent && File.Exists(member.FullPath) ? member.FullPath : null;

    /// <summary>Opens the folder that holds the file in the file manager.</summary>
    private void RevealInFileManager(string path)
    {
        if (Path.GetDirectoryName(path) is { } folder) _ = LaunchAsync(new DirectoryInfo(folder));
    }

    private Task LaunchAsync(FileSystemInfo target) =>
        Launch is { } launch ? launch(target)
        : target is FileInfo file ? Launcher.LaunchFileInfoAsync(file)
        : Launcher.LaunchDirectoryInfoAsync((DirectoryInfo)target);
}
