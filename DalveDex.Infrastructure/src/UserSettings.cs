using System.Text.Json;

namespace DalveDex.Infrastructure;

/// <summary>A window's remembered place: X and Y in device pixels, Width and Height in DIPs.</summary>
public sealed record SavedWindowPlacement(double X, double Y, double Width, double Height, bool Maximized);

/// <summary>
/// The user's preferences, kept as one JSON file. Callers load, change one field with
/// <c>with</c>, and save, so fields written elsewhere survive.
/// </summary>
public sealed record UserSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Theme { get; init; } = "System";
    public string DefaultBasemap { get; init; } = "Off";
    /// <summary>0..1.</summary>
    public double BasemapOpacity { get; init; } = 1d;
    /// <summary>Minutes between recovery snapshots; 0 turns autosave off.</summary>
    public int AutoSaveMinutes { get; init; } = 5;
    public bool CheckForUpdatesAutomatically { get; init; } = true;
    public string GoogleMapsApiKey { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, SavedWindowPlacement> WindowPlacements { get; init; } = new Dictionary<string, SavedWindowPlacement>();
    public bool ShowGridByDefault { get; init; } = true;
    public bool ConfirmDiscardChanges { get; init; } = true;
    public string DefaultPointPrefix { get; init; } = string.Empty;
    public bool AutoQleaderCrowdedLabels { get; init; } = true;
    public string DefaultPegPrefix { get; init; } = string.Empty;
    public bool AutoKeyPlanOnControlSurvey { get; init; }
    public bool DefaultExportToProjectName { get; init; } = true;
    public bool OpenDxfAfterExport { get; init; }
    public bool UseNominalDxfTextHeight { get; init; }

    /// <summary>A missing, unreadable or malformed file gives the defaults.</summary>
    public static UserSettings Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path), Json) ?? new() : new();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>Write failures are swallowed; the settings stay as they were on disk.</summary>
    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
