/*
 * Calls a licensing HTTP service to activate, refresh and deactivate devices for one product,
 * turning each reply into a LicenseOutcome. The activation and refresh methods build a request
 * record and send it through PostAsync, which posts it as JSON and passes the response to
 * ReadActivationAsync on success or to ReadErrorAsync otherwise. Send failures and client timeouts
 * become Unreachable failures instead of exceptions, while a cancellation requested by the caller
 * still propagates from PostAsync. Deactivation skips this path and reports only a bool. The
 * HttpClient and product string are captured once and shared by every call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selvodor.Client.Licensing;

/// <summary>
/// Every path is relative, so the HttpClient needs a BaseAddress, or each send throws
/// InvalidOperationException.
/// </summary>
public sealed class LicenseClient(HttpClient http, string product)
{
    /// <summary>
    /// Web defaults write camelCase names such as licenseKey and read property names
    /// case-insensitively; one static instance serves every request and response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Trim runs on the key, so a null licenseKey throws NullReferenceException before any request
    /// is sent.
    /// </summary>
    public Task<LicenseOutcome> ActivateAsync(string licenseKey, string fingerprint,
        string platform, string clientVersion, string? deviceLabel = null,
        DateTimeOffset? keyEnteredAt = null, CancellationToken cancel = default) =>
        PostAsync("/v1/activations", new ActivationRequest
        {
            Product = product,
            LicenseKey = licenseKey.Trim(),
            DeviceFingerprint = fingerprint,
            DeviceLabel = deviceLabel,
            Platform = platform,
            ClientVersion = clientVersion,
            KeyEnteredAt = keyEnteredAt,
        }, cancel);

    /// <summary>
    /// The order number is trimmed, and the email is trimmed and lowercased with invariant culture,
    /// so differently cased or padded input produces the same request body.
    /// </summary>
    public Task<LicenseOutcome> ActivateByOrderAsync(string orderNumber, string email,
        string fingerprint, string platform, string clientVersion, string? deviceLabel = null,
        DateTimeOffset? keyEnteredAt = null, CancellationToken cancel = default) =>
        PostAsync("/v1/activations/by-order", new OrderActivationRequest
        {
            Product = product,
            OrderNumber = orderNumber.Trim(),
            Email = email.Trim().ToLowerInvariant(),
            DeviceFingerprint = fingerprint,
            DeviceLabel = deviceLabel,
            Platform = platform,
            ClientVersion = clientVersion,
            KeyEnteredAt = keyEnteredAt,
        }, cancel);

    /// <summary>
    /// Refresh sends neither a label nor KeyEnteredAt; DeviceLabel is then serialized as null,
    /// while KeyEnteredAt is left out of the JSON.
    /// </summary>
    public Task<LicenseOutcome> RefreshAsync(string licenseKey, string fingerprint,
        string platform, string clientVersion, CancellationToken cancel = default) =>
        PostAsync("/v1/activations/refresh", new ActivationRequest
        {
            Product = product,
            LicenseKey = licenseKey.Trim(),
            DeviceFingerprint = fingerprint,
            Platform = platform,
            ClientVersion = clientVersion,
        }, cancel);

    // Devices that activated by order number refresh through the order-based path.
    public Task<LicenseOutcome> RefreshByOrderAsync(string orderNumber, string email,
        string fingerprint, string platform, string clientVersion,
        CancellationToken cancel = default) =>
        ActivateByOrderAsync(orderNumber, email, fingerprint, platform, clientVersion,
            cancel: cancel);

    // Best-effort: network failures are reported as false.
    public async Task<bool> DeactivateAsync(string licenseKey, string fingerprint,
        CancellationToken cancel = default)
    {
        // Unlike PostAsync, this catch also swallows caller cancellation, so a cancelled
        // deactivation returns false instead of throwing.
        try
        {
            using var r = await http.PostAsJsonAsync("/v1/deactivations", new
            {
                product,
                licenseKey = licenseKey.Trim(),
                deviceFingerprint = fingerprint,
            }, Json, cancel).ConfigureAwait(false);
            // Any non-2xx status gives false, and the response body is never read.
            return r.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or System.IO.IOException) { return false; }
    }

    private async Task<LicenseOutcome> PostAsync(string path, object body,
        CancellationToken cancel)
    {
        HttpResponseMessage r;
        try
        {
            // Only the send is guarded here; errors while reading the body are handled by the two
            // reader methods.
            r = await http.PostAsJsonAsync(path, body, Json, cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or System.IO.IOException)
        {
            // A send failure returns Unreachable carrying the exception text instead of throwing.
            return LicenseOutcome.Failure(LicenseError.Unreachable, e.Message);
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The filter separates the two cancellations: if the caller's token was not cancelled,
            // the TaskCanceledException came from the HttpClient timeout.
            return LicenseOutcome.Failure(LicenseError.Unreachable, "Zeitueberschreitung");
        }

        // The response is disposed after whichever reader runs, on both the success and the error
        // path.
        using (r)
        {
            return r.IsSuccessStatusCode
                ? await ReadActivationAsync(r, cancel).ConfigureAwait(false)
                : await ReadErrorAsync(r, cancel).ConfigureAwait(false);
        }
    }

    private static async Task<LicenseOutcome> ReadActivationAsync(
        HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            var r = await response.Content.ReadFromJsonAsync<ActivationResponse>(Json, cancel)
                .ConfigureAwait(false);
            // A success status without a usable token is treated as a server fault, so a caller
            // never gets an Activation with an empty token.
            if (r is null || string.IsNullOrWhiteSpace(r.Token))
                return LicenseOutcome.Failure(LicenseError.ServerFault, "Antwort ohne Token");

            // A missing status defaults to "active"; missing dates and seat counts arrive as
            // default values.
            return LicenseOutcome.Success(new Activation(r.Token, r.ExpiresAt,
                r.RefreshAfter, r.Kid, r.SeatsTotal, r.SeatsInUse, r.Status ?? "active",
                r.OfflineGraceDays, r.Keyfile, r.KeyfileExtension));
        }
        catch (Exception e) when (e is JsonException or NotSupportedException
            or HttpRequestException or System.IO.IOException)
        {
            // Malformed or unreadable JSON becomes ServerFault with the parser's message;
            // OperationCanceledException is not caught.
            return LicenseOutcome.Failure(LicenseError.ServerFault, e.Message);
        }
    }

    private static async Task<LicenseOutcome> ReadErrorAsync(
        HttpResponseMessage response, CancellationToken cancel)
    {
        string? code = null, message = null;
        // Only a positive body value counts: for example, 0 or -5 falls back to the header, and a
        // header given as a date has a null Delta, which leaves retry null.
        double? retrySeconds = null;
        try
        {
            var r = await response.Content.ReadFromJsonAsync<ErrorResponse>(Json, cancel)
                .ConfigureAwait(false);
            code = r?.Code;
            message = r?.Message;
            retrySeconds = r?.RetryAfterSeconds;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException
            or HttpRequestException or System.IO.IOException) { /* fall back to status */ }

        // Prefer the body's retry_after_seconds; fall back to the Retry-After header.
        var retry = retrySeconds is > 0 ? TimeSpan.FromSeconds(retrySeconds.Value)
            : response.Headers.RetryAfter?.Delta;

        // For example, a 429 without a code maps to RateLimited, while 404 or 500 without one maps
        // to ServerFault.
        var outcome = code is not null
            ? LicenseOutcome.Translate(code)
            : response.StatusCode switch
            {
                System.Net.HttpStatusCode.TooManyRequests => LicenseError.RateLimited,
                _ => LicenseError.ServerFault,
            };
        // With a code, the body message is passed on and may be null; without one the text is the
        // status, such as "HTTP 503".
        return LicenseOutcome.Failure(outcome,
            code is not null ? message : $"HTTP {(int)response.StatusCode}",
            retry);
    }

    /// <summary>
    /// Only KeyEnteredAt is dropped when null; the other optional members are still written as JSON
    /// nulls.
    /// </summary>
    private sealed record ActivationRequest
    {
        public required string Product { get; init; }
        public required string LicenseKey { get; init; }
        public required string DeviceFingerprint { get; init; }
        public string? DeviceLabel { get; init; }
        public string? Platform { get; init; }
        public string? ClientVersion { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTimeOffset? KeyEnteredAt { get; init; }
    }

    /// <summary>
    /// Same shape as ActivationRequest, with order number and email in place of the license key.
    /// </summary>
    private sealed record OrderActivationRequest
    {
        public required string Product { get; init; }
        public required string OrderNumber { get; init; }
        public required string Email { get; init; }
        public required string DeviceFingerprint { get; init; }
        public string? DeviceLabel { get; init; }
        public string? Platform { get; init; }
        public string? ClientVersion { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTimeOffset? KeyEnteredAt { get; init; }
    }

    /// <summary>
    /// Value-type members take their defaults when absent from the JSON, for example SeatsTotal 0;
    /// OfflineGraceDays is nullable, so absent stays distinguishable.
    /// </summary>
    private sealed record ActivationResponse
    {
        public string? Token { get; init; }
        public DateTimeOffset ExpiresAt { get; init; }
        public DateTimeOffset RefreshAfter { get; init; }
        public string? Kid { get; init; }
        public int SeatsTotal { get; init; }
        public int SeatsInUse { get; init; }
        public string? Status { get; init; }
        public int? OfflineGraceDays { get; init; }
        public string? Keyfile { get; init; }
        public string? KeyfileExtension { get; init; }
    }

    /// <summary>
    /// Every member is nullable because an error body may be partial or missing entirely.
    /// </summary>
    private sealed record ErrorResponse
    {
        public string? Code { get; init; }
        public string? Message { get; init; }
        public double? RetryAfterSeconds { get; init; }
    }
}
