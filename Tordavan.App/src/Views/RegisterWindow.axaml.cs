using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Tordavan.App.ViewModels;
using Avalonia.Interactivity;
using Tordavan.App.Services;

namespace Tordavan.App.Views;

/// <summary>Lizenz-Fenster: Produktschlüssel eingeben und aktivieren.</summary>
public partial class RegisterWindow : Window
{
    public RegisterWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is RegisterViewModel viewModel) viewModel.Activated += OnActivated;
        };
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>Die Lizenz ist aktiviert — kurz zeigen, dann schließen.</summary>
    private async void OnActivated()
    {
        // Keeps the status visible for 1.2 seconds before the window closes.
        await Task.Delay(1200);
        // True marks a successful activation; quitting closes with false.
        Close(true);
    }

    /// <summary>Das randlose Fenster lässt sich an jeder Stelle ziehen — außer auf Eingabefeldern und Schaltflächen.</summary>
    private void OnPanelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Presses inside a text box or button, including on the control itself, must reach that
        // control, or dragging would swallow typing and clicks.
        if (e.Source is Visual source
            && (source.FindAncestorOfType<TextBox>(true) is not null
               || source.FindAncestorOfType<Button>(true) is not null))
            return;

        BeginMoveDrag(e);
    }

    /// <summary>Die tordavan-Produktseite im Browser öffnen — von dort kommt die Lizenz.</summary>
    private void OnProductPage(object? sender, RoutedEventArgs e) => Oeffne(TordavanLicensing.ProductPage);

    private void OnTerms(object? sender, RoutedEventArgs e) => Oeffne(Terms.Page());

    private static void Oeffne(Uri ziel)
    {
        try
        {
            // Shell execution hands the URL to the default browser; without it the URL would be
            // started as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                                              or InvalidOperationException or System.IO.IOException)
        {
            /* Kein Browser vorhanden — der Schlüssel lässt sich trotzdem eingeben. */
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close(false);
}
