namespace Selvodor.Client.Licensing;

/// <summary>The times a validated token states.</summary>
/// <param name="IssuedAt">The token's <c>iat</c>.</param>
/// <param name="ExpiresAt">The token's <c>exp</c>.</param>
/// <param name="RefreshAfter">The token's optional <c>refreshAfter</c>.</param>
public sealed record LicenseInfo(DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, DateTimeOffset? RefreshAfter);
