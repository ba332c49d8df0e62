using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Tordavan.Core.Grouping;
using Tordavan.Core.Localization;
using Tordavan.Core.Scanning;
using Tordavan.Core.Storage;

namespace Tordavan.Core.Settings;

/// <summary>
/// The settings. What belongs to one library (its scan folders, the eye rules) lives in the
/// library's <c>settings</c> table; what belongs to the program (workers, quarantine folder,
/// language) lives in the per-user store.
/// </summary>
public sealed class AppSettings
{
    private const string RootsKey = "settings.roots";
    private const string EyesClosedKey = "settings.eyes_closed_above";
    private const string IgnoreCoveredKey = "settings.ignore_covered_eyes";
    private const string MaxWorkersKey = "settings.max_workers";
    private const string QuarantineKey = "settings.quarantine_root";
    private const string LanguageKey = "global.language";
    private const string MetricStyleKey = "settings.metric_style";
    private const string ReducedMotionKey = "settings.reduced_motion";
    private const string FaceOverlayKey = "settings.show_face_overlay";

    /// <summary>Program-level keys: kept in the per-user store.</summary>
    private static readonly string[] GlobalKeys = [MaxWorkersKey, QuarantineKey];

    public static int AvailableCores => Environment.ProcessorCount;

    /// <summary>The folders a scan walks.</summary>
    public List<string> Roots { get; set; } = [];

    /// <summary>Where removed files are kept aside.</summary>
    public string QuarantineRoot { get; set; } = DefaultQuarantineRoot();

    public int MaxWorkers { get; set; } = AvailableCores;

    /// <summary>A face whose eyes-closed score is above this counts as eyes closed.</summary>
    public float EyesClosedAbove { get; set; } = 0.4f;

    public bool IgnoreCoveredEyes { get; set; }

    /// <summary>How the measures read: words, numbers or both (the program's, like the language).</summary>
    public MetricStyle MetricStyle { get; set; }

    public bool ReducedMotion { get; set; }

    public bool ShowFaceOverlay { get; set; }

    public GroupingOptions ToGroupingOptions() => new();

    public static AppSettings Load(TordavanDatabase db, GlobalStore? store)
    {
        ArgumentNullException.ThrowIfNull(db);
        string? Global(string key) => store?.GetSetting(key) ?? db.GetSetting(key);
        var settings = new AppSettings();
        if (db.GetSetting(RootsKey) is { } roots)
            settings.Roots = JsonSerializer.Deserialize<List<string>>(roots) ?? [];
        if (float.TryParse(db.GetSetting(EyesClosedKey), NumberStyles.Float, CultureInfo.InvariantCulture, out float above))
            settings.EyesClosedAbove = above;
        if (bool.TryParse(db.GetSetting(IgnoreCoveredKey), out bool ignore))
            settings.IgnoreCoveredEyes = ignore;
        if (int.TryParse(Global(MaxWorkersKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int workers))
            settings.MaxWorkers = workers;
        if (Global(QuarantineKey) is { Length: > 0 } quarantine)
            settings.QuarantineRoot = quarantine;
        if (Enum.TryParse(Global(MetricStyleKey), out MetricStyle style) && Enum.IsDefined(style))
            settings.MetricStyle = style;
        settings.ReducedMotion = Global(ReducedMotionKey) == bool.TrueString;
        settings.ShowFaceOverlay = Global(FaceOverlayKey) == bool.TrueString;
        return settings;
    }

    /// <summary>Stores the settings; the program's own go to the store, or to the library while there is none.</summary>
    public void Save(TordavanDatabase db, GlobalStore? store)
    {
        ArgumentNullException.ThrowIfNull(db);
        db.SetSetting(RootsKey, JsonSerializer.Serialize(Roots));
        db.SetSetting(EyesClosedKey, EyesClosedAbove.ToString(CultureInfo.InvariantCulture));
        db.SetSetting(IgnoreCoveredKey, IgnoreCoveredEyes.ToString());
        Action<string, string> global = store is null ? db.SetSetting : store.SetSetting;
        global(MaxWorkersKey, MaxWorkers.ToString(CultureInfo.InvariantCulture));
        global(QuarantineKey, QuarantineRoot);
        global(MetricStyleKey, MetricStyle.ToString());
        global(ReducedMotionKey, ReducedMotion.ToString());
        global(FaceOverlayKey, ShowFaceOverlay.ToString());
    }

    /// <summary>
    /// Moves program-level settings a library still holds into the store. A value the store
    /// already has wins. Idempotent.
    /// </summary>
    public static void MigrateGlobalSettings(GlobalStore store, TordavanDatabase db)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(db);
        foreach (string key in GlobalKeys)
        {
            if (db.GetSetting(key) is not { } value) continue;
            if (store.GetSetting(key) is null) store.SetSetting(key, value);
            db.DeleteSettings(key);
        }
    }

    /// <summary>The language chosen earlier, read from the per-user store; null before the first choice.</summary>
    public static Language? StoredLanguage()
    {
        string path = GlobalStore.DefaultPath();
        if (!File.Exists(path)) return null;
        try
        {
            using var store = GlobalStore.Open(path);
            return Enum.TryParse(store.GetSetting(LanguageKey), out Language language) && Enum.IsDefined(language)
                ? language
                : null;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>Remembers the chosen language in the per-user store.</summary>
    public static void StoreLanguage(Language language)
    {
        using var store = GlobalStore.Open();
        store.SetSetting(LanguageKey, language.ToString());
    }

    private static string DefaultQuarantineRoot()
    {
        string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (pictures.Length == 0) pictures = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(pictures, QuarantineDefaults.FolderName);
    }
}
