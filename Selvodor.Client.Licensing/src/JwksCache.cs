using System.Security.Cryptography;

namespace Selvodor.Client.Licensing;

/// <summary>
/// The trusted keys: the embedded set plus the set last fetched from the licence server, kept in
/// <c>jwks.json</c>. A fetched set counts only as a compact JWS whose payload is the JWKS, signed by an
/// embedded key, so neither a server nor a file can bring in a key of its own. An embedded key wins
/// over a fetched one of the same <c>kid</c>.
/// </summary>
/// <param name="source">Fetches the product's signed key set; null when there is none to be had.</param>
public sealed class JwksCache(TrustedKeys embedded, string jwksPath, Func<CancellationToken, Task<string?>> source)
{
    /// <summary>How long an unknown key is not asked for again after a lookup.</summary>
    private static readonly TimeSpan LookupPause = TimeSpan.FromMinutes(15);

    private TrustedKeys? _current;
    private DateTimeOffset? _nextLookup;

    public TrustedKeys Current => _current ??= Merge(Endorsed(LicenseFiles.Read(jwksPath)));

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
        var signed = await source(cancel).ConfigureAwait(false);
        var fetched = Endorsed(signed);
        if (fetched.Count == 0)
        {
            return;
        }

        LicenseFiles.Write(jwksPath, signed!);
        _current = Merge(fetched);
    }

    /// <summary>
    /// GET <c>/v1/jwks?product=…</c> on <paramref name="server"/>; the answer is the signed key set. A
    /// non-success status, a transport failure or a timeout reads as "no key set"; only the caller's own
    /// cancellation escapes.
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

    private IReadOnlyDictionary<string, ECParameters> Endorsed(string? signed) =>
        signed is not null && LicenseToken.TryVerify(signed.Trim(), embedded, out var payload)
            ? TrustedKeys.ParseJwks(payload.GetRawText())
            : new Dictionary<string, ECParameters>();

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
