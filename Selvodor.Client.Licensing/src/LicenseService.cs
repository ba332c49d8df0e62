using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selvodor.Client.Licensing;

/// <summary>
/// The licence state machine of the client.
/// </summary>
public sealed class LicenseService
{
    private readonly LicenseStore _store;
    private readonly MonotonicClock _clock;
    private readonly OfflineRunway _runway;
    private readonly JwksCache _keys;
    private readonly LicenseClient _client;
    private readonly string _fingerprint;
    private readonly string _product;
    private readonly string _platform;
    private readonly string _version;
    private int _failures;
    private DateTimeOffset? _nextAttempt;

    public LicenseService(
        LicenseStore store,
        MonotonicClock clock,
        OfflineRunway runway,
        JwksCache keys,
        LicenseClient client,
        string fingerprint,
        string product,
        string platform,
        string version)
    {
        _store = store;
        _clock = clock;
        _runway = runway;
        _keys = keys;
        _client = client;
        _fingerprint = fingerprint;
        _product = product;
        _platform = platform;
        _version = version;
    }

    /// <summary>
    /// The server's answer of the last activation or refresh attempt. Cleared by
    /// <see cref="DeactivateAsync"/>.
    /// </summary>
    public LicenseError LastError { get; private set; } = LicenseError.None;

    /// <summary>
    /// The identifier shown to the buyer, so support has something concrete to work with.
    /// </summary>
    public string DeviceId => _fingerprint;

    /// <summary>
    /// The state without network access: read once, verify against the last synced key set,
    /// compare against the monotonic clock. Without a stored token the runway rules.
    /// </summary>
    public LicenseStatus Evaluate()
    {
        var now = _clock.Now();
        var raw = _store.ReadToken();
        if (raw != null
            && LicenseToken.TryValidate(raw, _keys.Current, _fingerprint, _product, now, out var licence)
            && licence != null)
        {
            return new LicenseStatus(
                LicenseState.Licensed,
                licence,
                TimeSpan.Zero,
                RefreshSchedule.ShouldMention(now, licence.ExpiresAt) && _failures > 0,
                LastError);
        }

        // A stored token that no longer validates reads as expired, unless the licence is blocked.
        if (raw != null && LastError != LicenseError.LicenseBlocked)
        {
            return new LicenseStatus(LicenseState.Expired, null, TimeSpan.Zero, true, LastError);
        }

        // A blocked licence gets no runway, just a clear "blocked" state.
        if (LastError == LicenseError.LicenseBlocked)
        {
            return new LicenseStatus(LicenseState.Blocked, null, TimeSpan.Zero, true, LastError);
        }

        // The runway is only consulted when no token is stored at all.
        var runway = _runway.Evaluate(now);
        return runway.Status switch
        {
            RunwayStatus.Running => new LicenseStatus(LicenseState.ProvisionalOffline, null, runway.Remaining, runway.ShouldWarn, LastError),
            RunwayStatus.Spent => new LicenseStatus(LicenseState.Unactivated, null, TimeSpan.Zero, true, LastError),
            _ => new LicenseStatus(LicenseState.Unlicensed, null, TimeSpan.Zero, false, LastError),
        };
    }

    /// <summary>
    /// <see cref="Evaluate"/>, but when the stored token reads as expired and its signing key is
    /// unknown, the key is fetched through <see cref="JwksCache.EnsureAsync"/> and the state
    /// re-read.
    /// </summary>
    /// <param name="cancel">Aborts the key lookup.</param>
    public async Task<LicenseStatus> EvaluateAsync(CancellationToken cancel = default)
    {
        var before = Evaluate();
        if (before.State != LicenseState.Expired)
        {
            return before;
        }

        // This reads the stored token a second time. If it changed since Evaluate, the key lookup
        // concerns the newer token.
        var kid = LicenseToken.ReadKid(_store.ReadToken());
        // A key that is already known cannot change the result, so only a token whose kid is
        // missing from the current set triggers a fetch.
        if (kid == null || _keys.Current.TryGet(kid, out _))
        {
            return before;
        }

        // The key is fetched without catching failures, so a failed or cancelled lookup propagates
        // to the caller instead of returning the earlier status.
        await _keys.EnsureAsync(kid, _clock.Now(), cancel).ConfigureAwait(false);
        return Evaluate();
    }

    /// <summary>
    /// First-time system-order registration. The order credentials are only stored in the
    /// success case.
    /// </summary>
    /// <param name="orderNumber">The shop order number.</param>
    /// <param name="email">The buyer address used for the order credentials.</param>
    /// <param name="deviceLabel">Free-form label chosen by the buyer.</param>
    /// <param name="cancel">Aborts the request.</param>
    public async Task<LicenseOutcome> RegisterAsync(
        string orderNumber,
        string email,
        string? deviceLabel = null,
        CancellationToken cancel = default)
    {
        var result = await _client
            .ActivateByOrderAsync(orderNumber, email, _fingerprint, _platform, _version, deviceLabel, _runway.KeyEnteredAt, cancel)
            .ConfigureAwait(false);

        // LastError is overwritten on every attempt, including successful ones. Evaluate decides
        // between Expired, Blocked and the runway from it.
        LastError = result.Error;
        if (result.Succeeded)
        {
            // The credentials are written before Accept, so a later refresh by order can find them
            // even if storing the token fails.
            _store.WriteCredentials(new OrderCredentials(orderNumber, email));
            Accept(result.Activation!);
            return result;
        }

        // The runway is started only when the server rejects this device or blocks the licence.
        // Other failures leave it as it was.
        if (result.Error is LicenseError.DeviceConflict or LicenseError.LicenseBlocked)
        {
            _runway.Begin(_clock.Now());
        }

        return result;
    }

    /// <summary>
    /// Activates a reseller or support key. The key is only stored locally in the success case.
    /// </summary>
    /// <param name="licenseKey">The key as the buyer typed it.</param>
    /// <param name="deviceLabel">Free-form label chosen by the buyer.</param>
    /// <param name="cancel">Aborts the request.</param>
    public async Task<LicenseOutcome> ActivateAsync(
        string licenseKey,
        string? deviceLabel = null,
        CancellationToken cancel = default)
    {
        var result = await _client
            .ActivateAsync(licenseKey, _fingerprint, _platform, _version, deviceLabel, _runway.KeyEnteredAt, cancel)
            .ConfigureAwait(false);

        LastError = result.Error;
        if (result.Succeeded)
        {
            // The key is written before Accept, mirroring the order path, so TryRefreshAsync
            // prefers it from then on.
            _store.WriteLicenseKey(licenseKey);
            Accept(result.Activation!);
            return result;
        }

        if (result.Error is LicenseError.DeviceConflict or LicenseError.LicenseBlocked)
        {
            _runway.Begin(_clock.Now());
        }

        return result;
    }

    /// <summary>
    /// Contacts the server once the token's refresh time (by default half of its lifetime) has
    /// come, respecting the back-off after a failure, and only if a token is stored.
    /// </summary>
    /// <param name="cancel">Aborts the request.</param>
    public async Task<bool> RefreshIfDueAsync(CancellationToken cancel = default)
    {
        var now = _clock.Now();
        var raw = _store.ReadToken();
        if (raw == null)
        {
            return false;
        }

        // Foreign tokens (wrong signing key, other product or machine) must not leave the buyer
        // without a phone-home all month.
        if (!LicenseToken.TryValidate(raw, _keys.Current, _fingerprint, _product, now, out var current) || current == null)
        {
            // This path skips RefreshSchedule.ShouldTry and the back-off entirely. While the
            // stored token fails validation, every call contacts the server.
            return await TryRefreshAsync(now, cancel).ConfigureAwait(false);
        }

        // Without a RefreshAfter claim the refresh falls due halfway through the lifetime. A token
        // issued at day 0 that expires at day 30 becomes due at day 15.
        var due = current.RefreshAfter
            ?? (current.ExpiresAt - ((current.ExpiresAt - current.IssuedAt) / 2));
        if (!RefreshSchedule.ShouldTry(now, due, _nextAttempt))
        {
            return false;
        }

        return await TryRefreshAsync(now, cancel).ConfigureAwait(false);
    }

    private async Task<bool> TryRefreshAsync(DateTimeOffset now, CancellationToken cancel)
    {
        var key = _store.ReadLicenseKey();
        LicenseOutcome? outcome;
        // A stored licence key takes precedence over order credentials when both exist.
        if (key != null)
        {
            outcome = await _client
                .RefreshAsync(key, _fingerprint, _platform, _version, cancel)
                .ConfigureAwait(false);
        }
        else
        {
            outcome = await RefreshByOrderAsync(cancel).ConfigureAwait(false);
        }

        // A null outcome means there was neither a stored key nor stored order credentials. No
        // attempt reached the server, so LastError and the back-off stay untouched.
        if (outcome == null)
        {
            return false;
        }

        LastError = outcome.Error;
        if (outcome.Succeeded)
        {
            Accept(outcome.Activation!);
            _failures = 0;
            _nextAttempt = null;
            return true;
        }

        // The back-off is computed from the failure count before it is incremented, so the first
        // failure uses count 0. The server's RetryAfter goes into the same calculation.
        _nextAttempt = now + RefreshSchedule.Backoff(_failures, outcome.RetryAfter);
        // The count is only reset by a successful refresh or by Adopt. A token that still
        // validates only mentions the refresh state to the buyer while this is above zero.
        _failures++;
        return false;
    }

    private async Task<LicenseOutcome?> RefreshByOrderAsync(CancellationToken cancel)
    {
        var credentials = _store.ReadCredentials();
        if (credentials == null)
        {
            return null;
        }

        return await _client
            .RefreshByOrderAsync(credentials.OrderNumber, credentials.Email, _fingerprint, _platform, _version, cancel)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the stored token, key and order credentials and clears the last error.
    /// </summary>
    /// <param name="cancel">Aborts the request.</param>
    public async Task DeactivateAsync(CancellationToken cancel = default)
    {
        var credentials = _store.ReadCredentials();

        if (credentials != null)
        {
            // When credentials are stored, this await completes at once. The store is cleared
            // whether or not credentials existed.
            await Task.CompletedTask.ConfigureAwait(false);
        }

        // The back-off fields are not reset here. They are only reset when a token is adopted.
        _store.Clear();
        LastError = LicenseError.None;
    }

    private void Accept(Activation activation)
    {
        Adopt(activation.Token, activation.Keyfile, activation.OfflineGraceDays);
    }

    /// <summary>
    /// The import of a licence file handed over on the machine — keyfile or pure token. The bytes
    /// only reach the local file system in the success case. <paramref name="info"/> is the
    /// result of the validation of the imported token.
    /// </summary>
    /// <param name="content">The raw content of the file that was given.</param>
    /// <param name="info">Output: the validation of the imported token.</param>
    public ImportResult Import(string content, out LicenseInfo? info)
    {
        var result = LicenseImport.Inspect(
            content,
            _keys.Current,
            _fingerprint,
            _product,
            _clock.Now(),
            out var token,
            out info);
        // A null token is treated as a rejection even when Inspect reported Accepted.
        if (result != ImportResult.Accepted || token == null)
        {
            return result;
        }

        // Content that starts with '{' after leading whitespace counts as a keyfile and is stored
        // alongside the token. Anything else is stored as a bare token.
        var keyfile = content.TrimStart().StartsWith('{') ? content : null;
        // Grace days are passed as null, because an imported file carries no server-supplied grace
        // period.
        return !Adopt(token, keyfile, null) ? ImportResult.StorageFailed : ImportResult.Accepted;
    }

    /// <summary>
    /// Stores the token, anchors the monotonic clock where a valid token says it was issued,
    /// completes the runway and resets the refresh back-off.
    /// </summary>
    private bool Adopt(string token, string? keyfile, int? offlineGraceDays)
    {
        // The token is written before validation, so a token that does not validate is still
        // stored. The return value reports only whether the write succeeded.
        var stored = _store.WriteToken(token, keyfile);
        // The clock is only anchored when the token validates against the current keys and its
        // issue time can be read. A foreign token leaves the anchor untouched.
        if (LicenseToken.TryValidate(token, _keys.Current, _fingerprint, _product, _clock.Now(), out var licence)
            && LicenseToken.TryReadIssuedAt(token, out var issuedAt))
        {
            _clock.AnchorTo(issuedAt);
        }

        // The runway is completed and the back-off reset even when the write failed or the token
        // did not validate.
        _runway.Complete(offlineGraceDays);
        _failures = 0;
        _nextAttempt = null;
        return stored;
    }

    /// <summary>
    /// The platform moniker, short and stable: "windows", "macos", "linux" or "unknown".
    /// </summary>
    public static string PlatformMoniker()
        => OperatingSystem.IsWindows()
            ? "windows"
            : OperatingSystem.IsMacOS()
                ? "macos"
                : OperatingSystem.IsLinux()
                    ? "linux"
                    : "unknown";
}
