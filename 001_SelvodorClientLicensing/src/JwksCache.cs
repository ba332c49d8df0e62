using System.Security.Cryptography;

namespace Selvodor.Client.Licensing;

/// <summary>
/// The trusted keys: the embedded set plus the set last fetched from the licence server, kept in
/// <c>jwks.json</c>. An embedded key wins over a fetched one of the same <c>kid</c>.
/// </summary>
/// <param name="source">Fetches the product's JWKS; null when there is none to be had.</param>
public sealed class JwksCache(TrustedKeys embedded, string jwksPath, Func<CancellationToken, Task<string?>> source)
{
    /// <summary>How long an unknown key is not asked for again after a lookup.</summary>
    private static readonly TimeSpan LookupPause = TimeSpan.FromMinutes(15);

    private TrustedKeys? _current;
    private DateTimeOffset? _nextLookup;

    public TrustedKeys Current => _current ??= Merge(LicenseFiles.Read(jwksPath) is { } json
        ? TrustedKeys.ParseJwks(json)
        : new Dictionary<string, ECParameters>());

    /// <summary>
    /// Fetches the product's key set when <paramref name="kid"/> is unknown and keeps it when it holds
    /// keys. A refusal or a failed fetch leaves the keys as they were.
    /// </summary>
    public async Task EnsureAsync(string kid, DateTimeOffset now, CancellationToken cancel)
    {
        if (Current.TryGet(kid, out _) || now < _nextLookup)
        {
            return;
        }

        _nextLookup = now + LookupPause;
        var json = await source(cancel).ConfigureAwait(false);
        var fetched = json is null ? null : TrustedKeys.ParseJwks(json);
        if (fetched is not { Count: > 0 })
        {
            return;
        }

        LicenseFiles.Write(jwksPath, json!);
        _current = Merge(fetched);
    }

    /// <summary>
    /// GET <c>/v1/jwks?product=…</c> on <paramref name="server"/>. A non-success status, a transport
    /// failure or a timeout reads as "no key set"; only the caller's own cancellation escapes.
    /// </summary>
    public static Func<CancellationToken, Task<string?>> HttpSource(HttpClient http, Uri server, string product) =>
        async cancel =>
        {
            var uri = new Uri(server, "/v1/jwks?product=" + Uri.EscapeDataString(product));
            try
            {
                using var response = await http.GetAsync(uri, cancel).ConfigureAwait(false);
                return response.IsSuccessStatusCode
                    ? await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false)
                    : null;
            }
            catch (Exception e) when (e is HttpRequestException or IOException
                || (e is TaskCanceledException && !cancel.IsCancellationRequested))
            {
                return null;
            }
        };

    private TrustedKeys Merge(IReadOnlyDictionary<string, ECParameters> fetched)
    {
        var keys = new Dictionary<string, ECParameters>(fetched, StringComparer.Ordinal);
        foreach (var (kid, key) in embedded.Keys)
        {
            keys[kid] = key;
        }

        return new TrustedKeys(keys);
    }
}
