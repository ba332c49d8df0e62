using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace Tordavan.App.Controls;

/// <summary>
/// Draws <see cref="Source"/> at <see cref="Magnification"/> (native pixels to screen pixels) with the
/// point (<see cref="CenterX"/>, <see cref="CenterY"/>) of the photo in the middle, or fitted whole
/// while <see cref="IsFitted"/>. The wheel zooms and a drag pans; both write the values back, so
/// views bound to the same view model move together.
/// </summary>
public sealed class SyncImageView : Control
{
    public static readonly StyledProperty<IImage?> SourceProperty =
        AvaloniaProperty.Register<SyncImageView, IImage?>(nameof(Source));

    public static readonly StyledProperty<double> NativeWidthProperty =
        AvaloniaProperty.Register<SyncImageView, double>(nameof(NativeWidth));

    public static readonly StyledProperty<double> NativeHeightProperty =
        AvaloniaProperty.Register<SyncImageView, double>(nameof(NativeHeight));

    public static readonly StyledProperty<double> MagnificationProperty =
        AvaloniaProperty.Register<SyncImageView, double>(nameof(Magnification), 1.0, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> CenterXProperty =
        AvaloniaProperty.Register<SyncImageView, double>(nameof(CenterX), 0.5, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> CenterYProperty =
        AvaloniaProperty.Register<SyncImageView, double>(nameof(CenterY), 0.5, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsFittedProperty =
        AvaloniaProperty.Register<SyncImageView, bool>(nameof(IsFitted), true, defaultBindingMode: BindingMode.TwoWay);

    private Point? _dragStart;
    private double _dragCenterX, _dragCenterY;

    static SyncImageView()
    {
        AffectsRender<SyncImageView>(SourceProperty, NativeWidthProperty, NativeHeightProperty, MagnificationProperty,
            CenterXProperty, CenterYProperty, IsFittedProperty);
    }

    public SyncImageView() => ClipToBounds = true;

    public IImage? Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public double NativeWidth { get => GetValue(NativeWidthProperty); set => SetValue(NativeWidthProperty, value); }
    public double NativeHeight { get => GetValue(NativeHeightProperty); set => SetValue(NativeHeightProperty, value); }
    public double Magnification { get => GetValue(MagnificationProperty); set => SetValue(MagnificationProperty, value); }
    public double CenterX { get => GetValue(CenterXProperty); set => SetValue(CenterXProperty, value); }
    public double CenterY { get => GetValue(CenterYProperty); set => SetValue(CenterYProperty, value); }
    public bool IsFitted { get => GetValue(IsFittedProperty); set => SetValue(IsFittedProperty, value); }

    /// <summary>The photo's size in its own pixels: the native size, else the bitmap's.</summary>
    private Size PhotoSize => new(
        NativeWidth > 0 ? NativeWidth : Source?.Size.Width ?? 0,
        NativeHeight > 0 ? NativeHeight : Source?.Size.Height ?? 0);

    /// <summary>Screen pixels per photo pixel as drawn now.</summary>
    private double Scale
    {
        get
        {
            var photo = PhotoSize;
            if (!IsFitted || photo.Width <= 0 || photo.Height <= 0) return Magnification;
            return Math.Min(Bounds.Width / photo.Width, Bounds.Height / photo.Height);
        }
    }

    /// <summary>Where the photo is drawn, in this control's coordinates.</summary>
    internal Rect PhotoRect
    {
        get
        {
            var photo = PhotoSize;
            var scale = Scale;
            var size = new Size(photo.Width * scale, photo.Height * scale);
            if (IsFitted)
                return new Rect(new Point((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2), size);
            return new Rect(new Point(Bounds.Width / 2 - CenterX * size.Width, Bounds.Height / 2 - CenterY * size.Height), size);
        }
    }

    public override void Render(DrawingContext context)
    {
        // Transparent fill: the whole area takes pointer input.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (Source is not { } source || source.Size.Width <= 0) return;
        context.DrawImage(source, new Rect(source.Size), PhotoRect);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (e.Delta.Y == 0) return;
        var start = Scale;
        SetCurrentValue(IsFittedProperty, false);
        SetCurrentValue(MagnificationProperty, Math.Clamp(start * (e.Delta.Y > 0 ? 1.25 : 0.8), 0.01, 8.0));
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || IsFitted) return;
        _dragStart = e.GetPosition(this);
        _dragCenterX = CenterX;
        _dragCenterY = CenterY;
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragStart is not { } start) return;
        var rect = PhotoRect;
        if (rect.Width <= 0 || rect.Height <= 0) return;
        var delta = e.GetPosition(this) - start;
        // Dragging the photo right moves the centre left on it.
        SetCurrentValue(CenterXProperty, Math.Clamp(_dragCenterX - delta.X / rect.Width, 0, 1));
        SetCurrentValue(CenterYProperty, Math.Clamp(_dragCenterY - delta.Y / rect.Height, 0, 1));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragStart = null;
        e.Pointer.Capture(null);
    }
}
