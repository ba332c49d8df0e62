/*
 * Shows a client name and logo for an ImageListItemViewModel data context by copying its
 * AnchorClient and AnchorClientLogo into this control's own styled properties. On each data
 * context change it detaches from the previously observed item, attaches to the new one and copies
 * both values at once. After that, the item's property notifications keep them current.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Tordavan.App.Controls;

public partial class ClientLogoBadge : UserControl
{
    public static readonly StyledProperty<string?> ClientProperty =
        AvaloniaProperty.Register<ClientLogoBadge, string?>(nameof(Client));
    public static readonly StyledProperty<Bitmap?> LogoBitmapProperty =
        AvaloniaProperty.Register<ClientLogoBadge, Bitmap?>(nameof(LogoBitmap));

    public string? Client { get => GetValue(ClientProperty); set => SetValue(ClientProperty, value); }
    public Bitmap? LogoBitmap { get => GetValue(LogoBitmapProperty); set => SetValue(LogoBitmapProperty, value); }

    /// <summary>
    /// Kept so the handler can be detached from this item when the data context moves on.
    /// </summary>
    private Tordavan.App.ViewModels.ImageListItemViewModel? _observedItem;

    public ClientLogoBadge()
    {
        DataContextChanged += OnDataContextChanged;
        InitializeComponent();
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (_observedItem != null)
        {
            _observedItem.PropertyChanged -= OnVmPropertyChanged;
            _observedItem = null;
        }
        // Any other data context, null included, leaves Client and LogoBitmap at their last values
        // and nothing observed.
        if (DataContext is not Tordavan.App.ViewModels.ImageListItemViewModel vm) return;
        _observedItem = vm;
        vm.PropertyChanged += OnVmPropertyChanged;
        Client = vm.AnchorClient;
        LogoBitmap = vm.AnchorClientLogo;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not Tordavan.App.ViewModels.ImageListItemViewModel vm) return;
        if (e.PropertyName == "AnchorClient") Client = vm.AnchorClient;
        if (e.PropertyName == "AnchorClientLogo") LogoBitmap = vm.AnchorClientLogo;
    }
}
