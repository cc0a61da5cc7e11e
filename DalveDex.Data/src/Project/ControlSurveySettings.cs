/*
 * Holds a project's control-survey settings as an immutable record. Every property is init-only,
 * so a change means building a copy with a with-expression, and any property an initializer leaves
 * out keeps its default.
 */
namespace DalveDex.Data.Project;

public sealed record ControlSurveySettings
{
    /// <summary>
    /// Collections default to empty rather than null, so a freshly constructed instance can be
    /// enumerated without null checks.
    /// </summary>
    public IReadOnlyList<string> KnownStations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TraverseOrder { get; init; } = Array.Empty<string>();
    public IReadOnlyList<LegNoteRecord> LegNotes { get; init; } = Array.Empty<LegNoteRecord>();
    public string EntryStation { get; init; } = "";
    public string ParcelReference { get; init; } = "";
    public string ExitParcelPoint { get; init; } = "";
    public string ExitStation { get; init; } = "";
    public string ExitDesignation { get; init; } = "Calculated";
    public string ExitLabel { get; init; } = "";
    /// <summary>
    /// Each route point is a bare double array, and nothing here fixes its length.
    /// </summary>
    public IReadOnlyList<double[]> GeneratedRoute { get; init; } = Array.Empty<double[]>();
    /// <summary>
    /// Has no initializer, so it starts at 0.
    /// </summary>
    public int RouteIndex { get; init; }
    public IReadOnlyList<double[]> GeneratedExitRoute { get; init; } = Array.Empty<double[]>();
    public IReadOnlyList<string> GeneratedRouteNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> GeneratedExitRouteNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<double[]> OriginalRoute { get; init; } = Array.Empty<double[]>();
    public IReadOnlyList<double[]> OriginalExitRoute { get; init; } = Array.Empty<double[]>();
    public string PegPrefix { get; init; } = "NL";
    public int PegStart { get; init; } = 1;
    public bool SeparateReturnPegNames { get; init; } = true;
    public bool ShowCal { get; init; } = true;
    public string RouteStatus { get; init; } = string.Empty;
    public bool ObservationArcs { get; init; } = true;
    public string TieDesignation { get; init; } = "Calculated";
    public string TieLabel { get; init; } = "";
    public string Scale { get; init; } = "Automatic";
    public string Paper { get; init; } = "A4";
    public string Orientation { get; init; } = "Portrait";
    /// <summary>
    /// Nullable with no initializer, so null means no height was set, unlike Scale, Paper and
    /// Orientation, which start with text defaults.
    /// </summary>
    public double? TextHeight { get; init; }
    public bool ShowBearings { get; init; } = true;
    public bool ShowDistances { get; init; } = true;
    public bool ShowStationLabels { get; init; } = true;
    public bool ShowCoordinates { get; init; } = true;
    public bool ShowNorthArrow { get; init; } = true;
    public bool ShowKeyPlanOnMainPlan { get; init; } = true;
    public IReadOnlyList<string> Callouts { get; init; } = Array.Empty<string>();
    public string CalloutStyle { get; init; } = "Angled";
    public string KnownSymbol { get; init; } = "Survey control";
    public string TraverseSymbol { get; init; } = "Traverse station";
    /// <summary>
    /// Each construction creates a fresh empty Dictionary, but a with-expression copy shares the
    /// same dictionary instance with its source. The record's value equality compares these and the
    /// list properties by reference, not by contents.
    /// </summary>
    public IReadOnlyDictionary<string, double[]> AnnotationOffsets { get; init; } = new Dictionary<string, double[]>();
    public IReadOnlyDictionary<string, string> Fonts { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, double[]> StationDisplayOffsets { get; init; } = new Dictionary<string, double[]>();
}
