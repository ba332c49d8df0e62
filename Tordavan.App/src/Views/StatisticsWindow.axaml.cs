using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Microsoft.Data.Sqlite;
using Tordavan.App.Services;
using Tordavan.App.ViewModels;
using Tordavan.Core.Localization;
using Tordavan.Core.Statistics;

namespace Tordavan.App.Views;

/// <summary>Statistik-Fenster; setzt die Nutzungsdaten auf Wunsch neu auf.</summary>
public partial class StatisticsWindow : Window
{
    /// <summary>Setzt die Nutzungsdaten neu auf; kann <c>null</c> sein.</summary>
    public Func<Task>? ResetRequested { get; set; }

    public StatisticsWindow()
    {
        InitializeComponent();
        BuildLayout();
    }

    /// <summary>Shows the open library's statistics as a dialog of <paramref name="owner"/>. A reset
    /// clears them and the window shows them again as they then stand.</summary>
    public static async Task OpenAsync(LibraryService library, Window owner)
    {
        var window = new StatisticsWindow { DataContext = Load(await library.LoadStatisticsAsync()) };
        window.ResetRequested = async () =>
        {
            await library.ResetStatisticsAsync();
            window.DataContext = Load(await library.LoadStatisticsAsync());
        };
        await window.ShowDialog(owner);
    }

    private static StatisticsViewModel Load(StatisticsData data) => new(
        data.Balance, data.Lifetime, data.History, data.Years, data.Formats, data.Cameras, data.Span,
        data.GroupKinds, data.Hotspots, data.FocalLengths, data.IsoValues, data.Apertures, data.Hours, data.All);

    /// <summary>Reset über den Knopf — mit Rückfrage, denn die Daten gehören dem
    /// Nutzer. Nach erledigter Löschung bleibt das Fenster als sachlicher
    /// Abschlusshinweis offen.</summary>
    private async void OnResetStatistics(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Button? button = sender as Button;
        if (button == null) { return; }
        Window box = new Window
        { Title = Strings.StatsResetTitle, Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Button confirm = new Button { Content = Strings.StatsResetConfirm };
        Button cancel = new Button { Content = Strings.Cancel, IsCancel = true };
        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8d,
            Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        StackPanel panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = Strings.StatsResetHint, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(buttons);
        box.Content = panel;
        bool accepted = false;
        // Only the confirm button sets this. Escape (the cancel button is IsCancel) or closing the
        // dialog from its frame leaves it false.
        confirm.Click += (_, _) => { accepted = true; box.Close(); };
        cancel.Click += (_, _) => box.Close();
        await box.ShowDialog(this);
        // The handler is read only after the dialog closes, so the one set at that moment is used.
        // If none is set, nothing is deleted even when the user confirmed.
        Func<Task>? reset = ResetRequested;
        if (!accepted || reset == null) { return; }
        // Disabled while the reset runs, so a second click cannot start another reset. The finally
        // block re-enables the button even if the reset throws.
        button.IsEnabled = false;
        try
        {
            await reset();
            // The title changes only after the reset has completed without an exception.
            Title = Strings.StatsResetDone;
        }
        // A failed reset keeps the window open and says why in its title.
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException) { Title = ex.Message; }
        finally { button.IsEnabled = true; }
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // This subscription is paired with the unsubscribe in OnClosed, so a closed window no
        // longer reacts to language changes.
        AppLanguage.Changed += OnLanguageChanged;
    }

    protected override void OnClosed(EventArgs e)
    {
        AppLanguage.Changed -= OnLanguageChanged;
        base.OnClosed(e);
    }

    /// <summary>Bindungsfremde Labels im ViewModel aktualisieren.</summary>
    private void OnLanguageChanged() => (DataContext as StatisticsViewModel)?.RefreshText();
}
