namespace Selvodor.Client.Licensing;

/// <summary>
/// What a call into the client reports once it has run, whether it reached the server or not —
/// the result every surface drives its behaviour from.
/// </summary>
/// <remarks>
/// Both failure arms are real and deliberately distinct, because a host cares about the
/// difference: <em>the server said no</em> (an outcome with an <see cref="Error"/> — a licence
/// problem, or a transient one it should retry later) versus <em>the client could not ask</em>
/// (a transport failure — no connectivity, a timeout, a 5xx it was not handed back as a body).
/// </remarks>
public sealed record LicenseOutcome
{
    /// <summary>
    /// The private constructor and private init setters leave Success and Failure as the only ways
    /// to build an outcome from outside this type, and stop outside code from changing a member
    /// through a with expression. So a success always carries Error at None and no message, and a
    /// failure always has a null Activation, which is why Succeeded can rest on Activation alone.
    /// </summary>
    private LicenseOutcome()
    {
    }

    /// <summary>The granted activation, when the server said yes and the token verified. Otherwise <c>null</c>.</summary>
    public Activation? Activation { get; private init; }

    /// <summary>Why there is no activation, when a licence problem was reported. Otherwise <see cref="LicenseError.None"/>.</summary>
    public LicenseError Error { get; private init; }

    /// <summary>The server's own stated wording, passed through verbatim — never composed.</summary>
    public string? ServerMessage { get; private init; }

    /// <summary>How long the server asked to be left alone, on a rate-limit outcome — <c>null</c> when it did not.</summary>
    public TimeSpan? RetryAfter { get; private init; }

    /// <summary>True when the server granted an activation that also verified locally.</summary>
    public bool Succeeded => Activation is not null;

    /// <summary>
    /// True when the outcome says the LICENCE is the problem — every error except
    /// <see cref="LicenseError.RateLimited"/>, which is a request problem not a verdict on the
    /// licence, and the local determinations <see cref="LicenseError.DeviceMismatch"/> and
    /// <see cref="LicenseError.ClockSkew"/>.
    /// </summary>
    /// <remarks>
    /// A rate-limited request is explicitly NOT a licence problem — substituting
    /// <c>license_revoked</c> for it would make a busy site render as a dead licence, the exact
    /// failure mode the offline policy exists to prevent.
    /// </remarks>
    public bool IsLicenceProblem => Error is
        not (LicenseError.None or LicenseError.RateLimited or LicenseError.DeviceMismatch or LicenseError.ClockSkew);

    /// <summary>A granted activation.</summary>
    public static LicenseOutcome Success(Activation activation) =>
        new() { Activation = activation };

    /// <summary>A licence problem, or a transient reason the client declined to act on.</summary>
    public static LicenseOutcome Failure(
        LicenseError error,
        string? message = null,
        TimeSpan? retryAfter = null) =>
        new() { Error = error, ServerMessage = message, RetryAfter = retryAfter };

    /// <summary>
    /// Map the server's stable <c>error.code</c> onto this vocabulary — the ONE place that
    /// table lives, so a host matching on <see cref="LicenseError"/> and one reading the wire
    /// code are looking at the same reality rather than two translations of it.
    /// </summary>
    public static LicenseError Translate(string code) => code switch
    {
        "invalid_key_format" => LicenseError.InvalidKeyFormat,
        "unknown_key" => LicenseError.UnknownKey,
        "product_mismatch" => LicenseError.ProductMismatch,
        "seat_limit_reached" => LicenseError.SeatLimitReached,
        "license_expired" => LicenseError.LicenseExpired,
        "license_blocked" => LicenseError.LicenseBlocked,
        "license_revoked" => LicenseError.LicenseRevoked,
        "product_inactive" => LicenseError.ProductInactive,
        "rate_limited" => LicenseError.RateLimited,
        _ => LicenseError.ServerFault,
    };
}
