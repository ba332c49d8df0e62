namespace Selvodor.Client.Licensing;

/// <summary>
/// Why a licence could not be established at the moment it was asked about — the WHY behind a
/// <see cref="LicenseState.Unlicensed"/> verdict, which a host has to be able to tell the user.
/// </summary>
/// <remarks>
/// These mirror the server's stable <c>error.code</c> vocabulary rather than being a parallel enumeration this client invented: a token
/// that fails locally and one the server refuses must surface the SAME reason, or the same
/// dead licence reads as two different problems depending on which path found it.
/// <see cref="ClockSkew"/> and <see cref="DeviceMismatch"/> are the two determinations only the
/// client can make — the whole reason the local checks exist at all (see
/// <see cref="LicenseOutcome.Translate"/>).
/// </remarks>
public enum LicenseError
{
    /// <summary>Nothing went wrong worth reporting.</summary>
    None,

    /// <summary>The key does not match the licence-key format.</summary>
    InvalidKeyFormat,

    /// <summary><c>unknown_key</c> — also the UNIFORM answer for blocked and revoked; see <see cref="LicenseBlocked"/>.</summary>
    UnknownKey,

    /// <summary><c>product_mismatch</c>.</summary>
    ProductMismatch,

    /// <summary><c>seat_limit_reached</c>.</summary>
    SeatLimitReached,

    /// <summary>
    /// The token's own <c>exp</c> has passed, or the server reported it expired.
    /// </summary>
    LicenseExpired,

    /// <summary><c>license_blocked</c>.</summary>
    LicenseBlocked,

    /// <summary><c>license_revoked</c>.</summary>
    LicenseRevoked,

    /// <summary><c>product_inactive</c>.</summary>
    ProductInactive,

    /// <summary><c>rate_limited</c>.</summary>
    RateLimited,

    /// <summary>
    /// The token read back from disc denotes a different device than this one — copied from
    /// another machine. The local signature check passes either way, so only this comparison
    /// stops a copied licence.
    /// </summary>
    DeviceMismatch,

    /// <summary>
    /// The clock moved BACKWARD past the recorded observation high-water mark — the local
    /// tamper defeat.
    /// </summary>
    ClockSkew,

    /// <summary>
    /// Anything else — a transport failure, a server fault, a response that could not be read.
    /// No machine-readable reason was given, so a <see cref="LicenseOutcome.ServerMessage"/> may
    /// still carry the server's own words.
    /// </summary>
    ServerFault,

    /// <summary>The server could not be reached: a transport failure or a timeout.</summary>
    Unreachable,

    /// <summary>The server holds this licence for another device.</summary>
    DeviceConflict,
}
