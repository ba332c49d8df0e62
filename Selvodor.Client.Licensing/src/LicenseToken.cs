using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selvodor.Client.Licensing;

/// <summary>
/// The signed licence token: a compact JWS (ES256) whose header names the signing key (<c>kid</c>) and
/// whose payload holds <c>product</c>, <c>deviceFingerprint</c> (optional: a token without it is bound to
/// no device), <c>iat</c>, <c>exp</c> and the optional <c>refreshAfter</c> (times in Unix seconds).
/// </summary>
public static class LicenseToken
{
    /// <summary>
    /// True when the token is signed by the trusted key its <c>kid</c> names, is for
    /// <paramref name="product"/> and this device, and <paramref name="now"/> lies before its <c>exp</c>.
    /// </summary>
    public static bool TryValidate(string token, TrustedKeys keys, string fingerprint, string product,
        DateTimeOffset now, out LicenseInfo? info)
    {
        info = null;
        if (!TryVerify(token, keys, out var payload))
        {
            return false;
        }

        var device = Text(payload, "deviceFingerprint") ?? "";
        if (Text(payload, "product") != product
            || (device.Length > 0 && device != fingerprint)
            || !TryTime(payload, "iat", out var issuedAt)
            || !TryTime(payload, "exp", out var expiresAt)
            || now >= expiresAt)
        {
            return false;
        }

        info = new LicenseInfo(issuedAt, expiresAt,
            TryTime(payload, "refreshAfter", out var refreshAfter) ? refreshAfter : null);
        return true;
    }

    /// <summary>Reads the device and expiry without checking the signature; the device is "" when absent.</summary>
    public static bool TryReadUnverified(string token, out string fingerprint, out DateTimeOffset expiresAt)
    {
        fingerprint = "";
        expiresAt = default;
        var parts = token.Split('.');
        if (parts.Length != 3 || !TryDecode(parts[1], out var payload) || !TryTime(payload, "exp", out expiresAt))
        {
            return false;
        }

        fingerprint = Text(payload, "deviceFingerprint") ?? "";
        return true;
    }

    /// <summary>The header's <c>kid</c>, or null.</summary>
    public static string? ReadKid(string? token)
    {
        var parts = token?.Split('.');
        return parts is { Length: 3 } && TryDecode(parts[0], out var header) ? Text(header, "kid") : null;
    }

    /// <summary>Reads the payload's <c>iat</c> without checking the signature.</summary>
    public static bool TryReadIssuedAt(string token, out DateTimeOffset issuedAt)
    {
        issuedAt = default;
        var parts = token.Split('.');
        return parts.Length == 3 && TryDecode(parts[1], out var payload) && TryTime(payload, "iat", out issuedAt);
    }

    /// <summary>True when the compact JWS is signed (ES256) by the key of <paramref name="keys"/> its <c>kid</c> names.</summary>
    internal static bool TryVerify(string jws, TrustedKeys keys, out JsonElement payload)
    {
        payload = default;
        var parts = jws.Split('.');
        return parts.Length == 3
            && TryDecode(parts[0], out var header)
            && Text(header, "alg") == "ES256"
            && Text(header, "kid") is { } kid
            && keys.TryGet(kid, out var key)
            && Verify(key, parts[0] + "." + parts[1], parts[2])
            && TryDecode(parts[1], out payload);
    }

    private static bool Verify(ECParameters key, string signedPart, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create(key);
            // JWS carries r||s, the IEEE P1363 form that VerifyData expects by default.
            return ecdsa.VerifyData(Encoding.ASCII.GetBytes(signedPart), Base64Url.DecodeFromChars(signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static bool TryDecode(string part, out JsonElement json)
    {
        json = default;
        try
        {
            using var document = JsonDocument.Parse(Base64Url.DecodeFromChars(part));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            json = document.RootElement.Clone();
            return true;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return false;
        }
    }

    private static string? Text(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool TryTime(JsonElement json, string name, out DateTimeOffset time)
    {
        time = default;
        if (!json.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var seconds)
            || seconds < DateTimeOffset.MinValue.ToUnixTimeSeconds()
            || seconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
        {
            return false;
        }

        time = DateTimeOffset.FromUnixTimeSeconds(seconds);
        return true;
    }
}
