using System.Text.Json;

namespace Selvodor.Client.Licensing;

/// <summary>
/// What the device keeps of its licence: the token or delivered keyfile (<c>lizenz.keyfile</c>), and the
/// licence key and order credentials together (<c>zugang.json</c>).
/// </summary>
public sealed class LicenseStore(LicenseFolder folder)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The stored token, read from a keyfile or a bare token; null when none is stored.</summary>
    public string? ReadToken() =>
        LicenseFiles.Read(folder.Keyfile) is { } content ? LicenseImport.ExtractToken(content) : null;

    /// <summary>Keeps the delivered keyfile when given, else the bare token. False when the write failed.</summary>
    public bool WriteToken(string token, string? keyfile) => LicenseFiles.Write(folder.Keyfile, keyfile ?? token);

    public string? ReadLicenseKey() => ReadAccess().LicenseKey;

    public void WriteLicenseKey(string licenseKey) => WriteAccess(ReadAccess() with { LicenseKey = licenseKey });

    public OrderCredentials? ReadCredentials() =>
        ReadAccess() is { OrderNumber: { } order, Email: { } email } ? new OrderCredentials(order, email) : null;

    public void WriteCredentials(OrderCredentials credentials) =>
        WriteAccess(ReadAccess() with { OrderNumber = credentials.OrderNumber, Email = credentials.Email });

    /// <summary>Removes the token, the licence key and the order credentials.</summary>
    public void Clear()
    {
        LicenseFiles.Delete(folder.Keyfile);
        LicenseFiles.Delete(folder.Credentials);
    }

    private Access ReadAccess()
    {
        try
        {
            return LicenseFiles.Read(folder.Credentials) is { } json
                ? JsonSerializer.Deserialize<Access>(json, Json) ?? new Access()
                : new Access();
        }
        catch (JsonException)
        {
            return new Access();
        }
    }

    // A failed write leaves nothing stored; the caller's outcome stands as the server gave it.
    private void WriteAccess(Access access) =>
        LicenseFiles.Write(folder.Credentials, JsonSerializer.Serialize(access, Json));

    private sealed record Access
    {
        public string? LicenseKey { get; init; }
        public string? OrderNumber { get; init; }
        public string? Email { get; init; }
    }
}
