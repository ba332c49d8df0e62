using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvodor.Client.Licensing;
using Tordavan.App.Localization;
using Tordavan.App.Services;

namespace Tordavan.App.ViewModels;

/// <summary>The register window: a licence key, the terms, and the server's answer.</summary>
public sealed partial class RegisterViewModel : ObservableObject
{
    private readonly LicenseService _license;

    public RegisterViewModel(LicenseService license) => _license = license;

    /// <summary>The product page's address as the link shows it.</summary>
    public static string ProductPageLabel { get; } =
        TordavanLicensing.ProductPage.Host + TordavanLicensing.ProductPage.AbsolutePath.TrimEnd('/');

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private string _licenseKey = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private bool _termsAccepted;

    [ObservableProperty] private string? _statusMessage;

    /// <summary>Raised once the server granted a licence that this machine accepts.</summary>
    public event Action? Activated;

    private bool CanActivate() => TermsAccepted && !string.IsNullOrWhiteSpace(LicenseKey);

    /// <summary>Sends the key; nothing leaves the machine before the terms are accepted.</summary>
    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        if (!CanActivate()) return;
        StatusMessage = Loc.Text("LicenseActivating");
        var outcome = await _license.ActivateAsync(LicenseKey.Trim());
        if (outcome.Succeeded && _license.Evaluate().Grants)
        {
            StatusMessage = Loc.Text("LicenseActivated");
            Activated?.Invoke();
            return;
        }
        // The server's own words first; a text of ours only where it gave none.
        StatusMessage = !string.IsNullOrWhiteSpace(outcome.ServerMessage)
            ? outcome.ServerMessage
            : Loc.Text(outcome.Error == LicenseError.Unreachable ? "LicenseUnreachable" : "LicenseRefused");
    }
}
