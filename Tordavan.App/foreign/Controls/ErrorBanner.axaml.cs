/*
 * Banner that shows ErrorText and hides its border when that text is blank. A pointer press on the
 * dismiss element raises Dismissed with the banner as sender; clearing the text is left to
 * listeners.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Tordavan.App.Controls;

public partial class ErrorBanner : UserControl
{
    public static readonly StyledProperty<string> ErrorTextProperty =
        AvaloniaProperty.Register<ErrorBanner, string>(nameof(ErrorText), string.Empty);

    public string ErrorText
    {
        get => GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }

    public ErrorBanner()
    {
        InitializeComponent();
        PropertyChanged += OnPropertyChanged;
    }

    /// <summary>
    /// The handler is attached after InitializeComponent, and the empty default raises no change,
    /// so ErrorBorder.IsVisible is only touched once ErrorText first changes.
    /// </summary>
    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ErrorTextProperty)
        {
            // Whitespace-only text counts as blank, so "  " hides the border just as null or empty
            // does.
            var visible = !string.IsNullOrWhiteSpace((string?)e.NewValue);
            ErrorBorder.IsVisible = visible;
        }
    }

    public event EventHandler Dismissed;

    private void OnDismissPressed(object? sender, PointerPressedEventArgs e) =>
        Dismissed?.Invoke(this, System.EventArgs.Empty);
}
