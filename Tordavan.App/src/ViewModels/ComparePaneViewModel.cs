using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Tordavan.App.ViewModels;

/// <summary>One photo in the compare window: its preview until the detail image has loaded.</summary>
public sealed partial class ComparePaneViewModel : ObservableObject
{
    public ComparePaneViewModel(GroupMemberViewModel member) => Member = member;

    public GroupMemberViewModel Member { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Image))]
    private Bitmap? _preview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Image))]
    private Bitmap? _detail;

    [ObservableProperty] private bool _isLoading;

    /// <summary>The long edge the detail was decoded at.</summary>
    public int DetailEdge { get; set; }

    /// <summary>What the pane shows: the detail once it is there, else the preview.</summary>
    public Bitmap? Image => Detail ?? Preview;

    /// <summary>The photo's own size; the decoded size while the file's is unknown.</summary>
    public double NativeWidth => Member.File.Width > 0 ? Member.File.Width : Image?.Size.Width ?? 1;
    public double NativeHeight => Member.File.Height > 0 ? Member.File.Height : Image?.Size.Height ?? 1;

    /// <summary>Size and bytes in one line under the file name.</summary>
    public string Details => $"{Member.DimensionText}  ·  {Member.SizeText}";
}
