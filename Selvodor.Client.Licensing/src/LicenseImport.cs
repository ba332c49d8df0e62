using System;
using System.Linq;
using System.Text.Json;

namespace Selvodor.Client.Licensing;

/// <summary>Die Aufnahme einer ausgelieferten Lizenzdatei.</summary>
public static class LicenseImport
{
    /// <summary>
    /// Prüft eine ausgelieferte Lizenzdatei und nennt den Befund. Der Grund der Ablehnung ist kein einziger
    /// Befund: Eine abgelaufene Lizenz ist weder ein fremdes Gerät noch eine Lizenz ohne vertrauten Ursprung. Welche Ablehnung
    /// zutrifft, sieht man am Inhalt: Stimmt er bis auf die Gültigkeit, liegt die Abweichung in der Zeit; stimmt er bis auf den
    /// Fingerabdruck, ist der Schlüssel für ein anderes Gerät ausgestellt.
    /// </summary>
    /// <param name="content">Der Inhalt der Datei — Erweiterung und Benennung sind ohne Bedeutung.</param>
    /// <param name="keys">Die vertrauten Schlüssel.</param>
    /// <param name="fingerprint">Der Fingerabdruck dieses Geräts.</param>
    /// <param name="product">Die Produktkennung.</param>
    /// <param name="now">Die vertraute Gegenwart.</param>
    /// <param name="token">Der aufgenommene Schlüssel — nur bei Annahme.</param>
    /// <param name="info">Die unterzeichnete Mitteilung — nur bei Annahme.</param>
    public static ImportResult Inspect(
        string content, TrustedKeys keys, string fingerprint, string product, DateTimeOffset now,
        out string? token, out LicenseInfo? info)
    {
        token = null;
        info = null;
        // With no trusted keys no token can pass, so this is reported before the content is looked
        // at.
        if (keys.Count == 0)
        {
            return ImportResult.NoTrustedKeys;
        }

        var candidate = ExtractToken(content);
        if (candidate is null)
        {
            return ImportResult.NotALicenseFile;
        }

        if (LicenseToken.TryValidate(candidate, keys, fingerprint, product, now, out info) && info is not null)
        {
            token = candidate;
            return ImportResult.Accepted;
        }

        // The out value may have been set by the failed validation; it is cleared so a rejection
        // never hands back license data.
        info = null;
        return Diagnose(candidate, keys, fingerprint, product, now);
    }

    /// <summary>Nennt, warum ein Schlüssel nicht aufgenommen wird.</summary>
    private static ImportResult Diagnose(
        string token, TrustedKeys keys, string fingerprint, string product, DateTimeOffset now)
    {
        // A token whose claims cannot even be read is reported as untrusted, not as malformed.
        if (!LicenseToken.TryReadUnverified(token, out var actualFingerprint, out var expiresAt))
        {
            return ImportResult.NotTrusted;
        }

        // Der Schlüssel stimmt bis auf den Fingerabdruck: Er gehört zu einem anderen Gerät, wenn er an einen Fingerabdruck
        // gebunden und im Übrigen gültig ist.
        if (actualFingerprint.Length > 0
            && !string.Equals(actualFingerprint, fingerprint, StringComparison.Ordinal)
            && LicenseToken.TryValidate(token, keys, actualFingerprint, product, now, out _))
        {
            return ImportResult.WrongDevice;
        }

        // Er stimmt bis auf die Gültigkeit: Abgelaufen ist sie — genau, wenn sie in die vertraute Vergangenheit fällt.
        if (expiresAt < now && LicenseToken.TryValidate(token, keys, fingerprint, product, expiresAt.AddSeconds(-1), out _))
        {
            return ImportResult.Expired;
        }

        return ImportResult.NotTrusted;
    }

    /// <summary>
    /// Gewinnt den Schlüssel aus einer ausgelieferten Datei. Die Aufnahme wird nicht an einer Erweiterung entlanggeführt: Die
    /// Datei liegt entweder als JSON mit dem Feld <c>token</c> oder als Klarschrifttoken vor. Zuerst wird die JSON-Form
    /// erkannt, danach der Klarschrifttoken.
    /// </summary>
    internal static string? ExtractToken(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var trimmed = content.Trim();
        // A leading brace is taken as the JSON form; if it does not parse or has no non-blank
        // string "token", the content is rejected rather than tried as a plain token.
        if (trimmed.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(trimmed);
                return document.RootElement.TryGetProperty("token", out var token)
                    && token.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(token.GetString())
                        ? token.GetString()
                        : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Ein Schlüssel besteht aus drei Teilen ohne Leerraum; ein sonstiger Inhalt nicht.
        return trimmed.Split('.').Length == 3 && !trimmed.Any(char.IsWhiteSpace) ? trimmed : null;
    }
}
