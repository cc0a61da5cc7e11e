namespace DalveDex.Layout;

/// <summary>
/// The named layers of a drawn plan. Every reader of a drawing finds the same layer wherever a
/// given thing is drawn.
/// </summary>
public static class PlanLayers
{
    /// <summary>
    /// Constants are compiled into the callers that use them, so a changed value only reaches a
    /// caller once it is rebuilt. Names mix underscores and hyphens and must be matched exactly.
    /// </summary>
    public const string Boundary = "BOUNDARY";
    public const string Points = "POINTS";
    public const string Labels = "LABELS";
    public const string Dimensions = "DIMENSIONS";
    public const string Control = "CONTROL";
    public const string ControlTies = "CONTROL_TIES";
    public const string Frame = "FRAME";
    public const string TitleBlock = "TITLE_BLOCK";
    public const string NorthArrow = "NORTH_ARROW";
    public const string Tables = "TABLES";
    public const string Annotations = "ANNOTATIONS";
    public const string Features = "FEATURES";
    public const string Bearings = "BEARINGS";
    public const string Distances = "DISTANCES";
    public const string Scale = "SCALE";

    /// <summary> Where an existing road is drawn. </summary>
    public const string RoadsExisting = "ROADS-EXISTING";
    /// <summary> Where a proposed road is drawn. </summary>
    public const string RoadsProposed = "ROADS-PROPOSED";
    public const string RoadLabels = "ROAD-LABELS";

    public const string ControlTraverse = "CONTROL-TRAVERSE";
    public const string ControlCal = "CONTROL-CAL";
    public const string ControlLabels = "CONTROL-LABELS";
    public const string ControlFrame = "CONTROL-FRAME";

    /// <summary>
    /// The page furniture layer — what belongs to the job rather than to the measured geometry.
    /// </summary>
    public const string Template = "TEMPLATE";

    /// <summary>
    /// Every constant appears here once, though not in declaration order. A new layer must be added
    /// here too, or whatever enumerates All never sees it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        Boundary, Points, Labels, Dimensions, Control, ControlTies, Frame, Template, TitleBlock,
        NorthArrow, Tables, Annotations, Features, Bearings, Distances, Scale, RoadsExisting, RoadsProposed,
        RoadLabels, ControlTraverse, ControlCal, ControlLabels, ControlFrame,
    };
}
