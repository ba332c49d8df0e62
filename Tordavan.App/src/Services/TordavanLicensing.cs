/*
 * Builds the app's LicenseService from fixed settings: a product slug, an embedded signing key
 * set, a license folder beside the database file, and a server address that an environment
 * variable can override. Create builds storage, clock, offline allowance, key cache, API client
 * and device fingerprint around one shared HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using Selvodor.Client.Licensing;
using Tordavan.Core.Storage;

namespace Tordavan.App.Services;

public static class TordavanLicensing
{
    public const string ProductSlug = "tordavan";

    private const string EmbeddedJwks = """
        {"keys":[{"kty":"EC","crv":"P-256","alg":"ES256","use":"sig","kid":"2026-09-24-01a0d3a0","x":"x7IwRfH3b7bP49BLKMT-6mT6zJO1G4HyVbitQd9OmYk","y":"JjROXn1Rp0so_0gWsLETb6o0zP0yp4ybmHUwN7yDNqc"}]}
        """;

    /// <summary>
    /// Licensing counts as configured only when the embedded key set parses to at least one key;
    /// LicenseGate skips all checks otherwise.
    /// </summary>
    public static bool IsConfigured => TrustedKeys.ParseJwks(EmbeddedJwks).Count > 0;

    public static Uri ProductPage { get; } = new("https://vendor.example/tordavan");

    public static LicenseFolder Folder()
    {
        var folder = Path.GetDirectoryName(TordavanDatabase.DefaultPath());
        // When the database path has no directory part, the temp folder is used instead.
        return new LicenseFolder(string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder);
    }

    public static Uri LicenseServer =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("TORDAVAN_LICENSE_URL"), UriKind.Absolute, out var overridden)
            ? overridden
            : new Uri("https://license.vendor.example");

    public static LicenseService Create(HttpClient? http = null)
    {
        var folder = Folder();

        // A caller-supplied client is used as given, so its base address and timeout are not
        // replaced.
        var client = http ?? new HttpClient { BaseAddress = LicenseServer, Timeout = TimeSpan.FromSeconds(20) };

        var jwks = new JwksCache(
            new TrustedKeys(TrustedKeys.ParseJwks(EmbeddedJwks)),
            folder.Jwks,
            JwksCache.HttpSource(client, LicenseServer, ProductSlug));

        // When the assembly reports no version, a fixed version string is passed instead.
        return new LicenseService(
            new LicenseStore(folder),
            new MonotonicClock(folder.ClockMark),
            new OfflineRunway(folder.Runway),
            jwks,
            new LicenseClient(client, ProductSlug),
            DeviceFingerprint.Resolve(folder.FingerprintFallback),
            ProductSlug,
            LicenseService.PlatformMoniker(),
            typeof(TordavanLicensing).Assembly.GetName().Version?.ToString() ?? "0.1.0");
    }
}
