/*
 * Player control that holds a media address in MediaUrl, an empty string by default. A pointer
 * press on the play element passes the current MediaUrl to HandlePlay.
 */
using Avalonia;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;

namespace Tordavan.App.Controls;

public partial class WaveformPlayer : UserControl
{
    public static readonly StyledProperty<string> MediaUrlProperty =
        AvaloniaProperty.Register<WaveformPlayer, string>(nameof(MediaUrl), string.Empty);

    public string MediaUrl
    {
        get => GetValue(MediaUrlProperty);
        set => SetValue(MediaUrlProperty, value);
    }

    public WaveformPlayer()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The returned task is discarded unawaited, so the press handler returns at once.
    /// </summary>
    private void OnPlayButtonPressed(object? sender, PointerPressedEventArgs e)
    {
        // Fire-and-forget async playback
        _ = HandlePlay(MediaUrl);
    }

    private Task HandlePlay(string url)
    {
        return Task.CompletedTask;
    }
}
