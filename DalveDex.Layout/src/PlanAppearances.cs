namespace DalveDex.Layout;

/// <summary>
/// Preset display appearances for a survey plan. Colour only: every precision,
/// label and survey-content decision a template made is left untouched.
/// </summary>
public static class PlanAppearances
{
    /// <summary>
    /// Blue appearance colour for frame, text, dimensions and features.
    /// </summary>
    public const string BlueInk = "#1414E6";

    /// <summary>Black point work only: no book colours.</summary>
    public const string BlackInk = "#111111";

    /// <summary>
    /// Boundary and area pens use this red under every appearance.
    /// </summary>
    public const string BoundaryRed = "#E00000";

    public const string Paper = "#FFFFFF";

    /// <summary>The survey point / dimension colour for an appearance.</summary>
    public static string Ink(PlanAppearance appearance) =>
        appearance switch
        {
            PlanAppearance.Blue => BlueInk,
            _ => BlackInk,
        };

    /// <summary>
    /// Apply an appearance preset to a template's drawing pens. Boundary and
    /// area geometry is always red; survey points, dimensions and labels are
    /// blue or black. Every other setting, including precision, is unchanged.
    /// </summary>
    public static SurveyPlanTemplate Apply(SurveyPlanTemplate template, PlanAppearance appearance)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Any appearance other than Blue, including unlisted values, falls back to black.
        var ink = Ink(appearance);
        // Only pen colours change; the template's other settings pass through unchanged.
        return template with
        {
            FrameColour = ink,
            TextColour = ink,
            DimensionColour = ink,
            FeatureColour = ink,
            BoundaryColour = BoundaryRed,
            AreaColour = BoundaryRed,
        };
    }

    /// <summary>The appearances in a stable menu order.</summary>
    public static IReadOnlyList<PlanAppearance> All { get; } = new[]
    {
        PlanAppearance.Blue,
        PlanAppearance.Normal,
    };
}
