using System.Text.Json;
using Tordavan.Core.Scanning;

namespace Tordavan.Core.Storage;

/// <summary>Keeps the last scan's report in the library's settings, as JSON.</summary>
public static class ScanReportStore
{
    private const string Key = "scan.report";

    public static void Save(TordavanDatabase db, ScanReport report) => db.SetSetting(Key, JsonSerializer.Serialize(report));

    /// <summary><see cref="ScanReport.Empty"/> before the first scan or when the stored one cannot be read.</summary>
    public static ScanReport Load(TordavanDatabase db)
    {
        if (db.GetSetting(Key) is not { Length: > 0 } json) return ScanReport.Empty;
        try { return JsonSerializer.Deserialize<ScanReport>(json) ?? ScanReport.Empty; }
        catch (JsonException) { return ScanReport.Empty; }
    }

    public static void Clear(TordavanDatabase db) => db.DeleteSettings(Key);
}
