using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Tordavan.App.ViewModels;

namespace Tordavan.App.Views;

/// <summary>The clean-up parts of the window handed their builders: the removal preview (MainWindow.DataTemplates), the folder
/// report (ReportTemplates) and the favourites page (the member tile of MainWindow.MemberTile).</summary>
public partial class MainWindow : Window
{
    private void ConnectActions()
    {
        ActionChoiceList.ItemTemplate = CreateSelectableEntryTemplate();
        PreviewRowList.ItemTemplate = CreateMetricRowTemplate();
        PreviewWarningList.ItemTemplate = CreateWarningTemplate();
        ActionReportList.ItemTemplate = CreateNoteTemplate();
        FolderReportHost.Content = ReportTemplates.BuildFolderReport();
        FavoritesBoard.ItemsPanel = new FuncTemplate<Panel?>(BuildTileBoardItemsPanel);
        FavoritesBoard.ItemTemplate = new FuncDataTemplate<GroupMemberViewModel>((_, _) => BuildMemberTile());
    }
}
