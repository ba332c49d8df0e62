using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selvodor.Client.Licensing;

/// <summary>The signing keys a token may be signed with, by <c>kid</c> (EC P-256, ES256).</summary>
public sealed class TrustedKeys(IReadOnlyDictionary<string, ECParameters> keys)
{
    internal IReadOnlyDictionary<string, ECParameters> Keys => keys;

    public int Count => keys.Count;

    public bool TryGet(string kid, out ECParameters key) => keys.TryGetValue(kid, out key);

    /// <summary>
    /// Reads a JWKS (<c>{"keys":[...]}</c>). Entries that are no EC P-256 signing key are left out;
    /// input that is no JWKS gives an empty set.
    /// </summary>
    public static IReadOnlyDictionary<string, ECParameters> ParseJwks(string json)
    {
        var result = new Dictionary<string, ECParameters>(StringComparer.Ordinal);
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("keys", out var list)
                || list.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (var jwk in list.EnumerateArray())
            {
                if (TryReadKey(jwk, out var kid, out var key))
                {
                    result.TryAdd(kid, key);
                }
            }
        }
        catch (Exception e) when (e is JsonException or ArgumentException)
        {
            result.Clear();
        }

        return result;
    }

    private static bool TryReadKey(JsonElement jwk, out string kid, out ECParameters key)
    {
        kid = Text(jwk, "kid") ?? "";
        key = default;
        if (jwk.ValueKind != JsonValueKind.Object || kid.Length == 0
            || Text(jwk, "kty") != "EC" || Text(jwk, "crv") != "P-256"
            || Text(jwk, "alg") is not (null or "ES256") || Text(jwk, "use") is not (null or "sig"))
        {
            return false;
        }

        try
        {
            var x = Base64Url.DecodeFromChars(Text(jwk, "x") ?? "");
            var y = Base64Url.DecodeFromChars(Text(jwk, "y") ?? "");
            if (x.Length != 32 || y.Length != 32)
            {
                return false;
            }

            key = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
            // A point off the curve is refused here rather than at the first signature check.
            using var probe = ECDsa.Create(key);
            return true;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
