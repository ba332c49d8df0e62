namespace Selvodor.Client.Licensing;

/// <summary>
/// What a successful <c>/v1/activations</c> or <c>/v1/activations/refresh</c> call handed back, once the
/// signature check has passed: the still-signed <paramref name="Token"/> to keep on disc, and
/// the handful of bookkeeping fields it proved — so the caller need not store the claims it has
/// already been told about twice over, nor parse the token it just cryptographically vouched
/// for.
/// </summary>
/// <remarks>
/// The client neither signs nor needs to read the <em>claims</em> to act on them — the whole
/// point of an asymmetric scheme is that the only thing that legitimately produced this string
/// is an authentic authority, so the signature is the trust decision and the claims are
/// reporting. What the claims do carry that matters is the expiry, which is why they are
/// surfaced here ready read rather than left for the caller to re-parse.
/// </remarks>
public sealed record Activation(
    string Token,
    DateTimeOffset ExpiresAt,
    DateTimeOffset RefreshAfter,
    string Kid,
    int SeatsTotal,
    int SeatsInUse,
    string Status,
    int? OfflineGraceDays,
    string? Keyfile,
    string? KeyfileExtension);
