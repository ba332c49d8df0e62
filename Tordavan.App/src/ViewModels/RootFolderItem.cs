namespace Tordavan.App.ViewModels;

/// <summary>One scan folder in the list (the row of MainWindow.RootFolderRow): its path, and whether it has gone missing.</summary>
public sealed class RootFolderItem(string path)
{
    public string Path { get; } = path;

    /// <summary>Read when the row is made: a folder on a drive that is not connected shows its warning.</summary>
    public bool IsMissing { get; } = !Directory.Exists(path);
}
