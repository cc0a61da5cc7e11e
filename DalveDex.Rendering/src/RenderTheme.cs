using DalveDex.Core.Styling;

namespace DalveDex.Rendering;

/// <summary>
/// Colors for the app-level elements the renderer draws outside the feature
/// styling chain: grid lines, selection halo, snap ring, scale bar. Two
/// presets ship by default; a third lineup can be passed in from a host that
/// has its own preferences.
///
/// <para><b>Why:</b> centralizing grid + selection colors here means host
/// apps get a consistent default look for Light and Dark without styling
/// each element themselves.</para>
/// </summary>
public sealed record RenderTheme
{
    /// <summary>
    /// Every colour is required, so a host-supplied theme must set all twelve; leaving one out
    /// fails to compile rather than falling back to a preset.
    /// </summary>
    public required RgbaColor Background { get; init; }
    public required RgbaColor Grid        { get; init; }
    public required RgbaColor GridMajor   { get; init; }
    public required RgbaColor GridLabel   { get; init; }
    public required RgbaColor Selection   { get; init; }
    public required RgbaColor Hover       { get; init; }
    public required RgbaColor Crosshair   { get; init; }
    public required RgbaColor Snap        { get; init; }
    public required RgbaColor ScaleBar    { get; init; }
    /// <summary>
    /// The eighth hex pair is alpha, so the halo stays slightly translucent over the map instead of
    /// hiding what sits behind the label.
    /// </summary>
    public required RgbaColor LabelHalo   { get; init; }
    public required RgbaColor Measurement { get; init; }
    public required RgbaColor DefaultInk  { get; init; }

    /// <summary>
    /// Static get-only preset built once and shared by every caller; the record is immutable, so
    /// derive a variant with a with-expression instead of changing it.
    /// </summary>
    public static RenderTheme Light { get; } = new()
    {
        Background  = RgbaColor.Parse("#FFFFFF"),
        Grid        = RgbaColor.Parse("#EDF0F3"),
        GridMajor   = RgbaColor.Parse("#DCE1E7"),
        GridLabel   = RgbaColor.Parse("#98A2B0"),
        Selection   = RgbaColor.Parse("#1B6EC2"),
        Hover       = RgbaColor.Parse("#6BA6DE"),
        Crosshair   = RgbaColor.Parse("#B9C0C9"),
        Snap        = RgbaColor.Parse("#D97706"),
        ScaleBar    = RgbaColor.Parse("#5C6573"),
        LabelHalo   = RgbaColor.Parse("#FFFFFFD8"),
        Measurement = RgbaColor.Parse("#C0392B"),
        DefaultInk  = RgbaColor.Parse("#1B1F26"),
    };

    /// <summary>
    /// Each slot keeps the same role as in Light, with the lightness flipped for a dark background,
    /// so switching themes keeps the same meaning for every element.
    /// </summary>
    public static RenderTheme Dark { get; } = new()
    {
        Background  = RgbaColor.Parse("#15181D"),
        Grid        = RgbaColor.Parse("#20252C"),
        GridMajor   = RgbaColor.Parse("#2C333C"),
        GridLabel   = RgbaColor.Parse("#6B7685"),
        Selection   = RgbaColor.Parse("#5FB0F5"),
        Hover       = RgbaColor.Parse("#356C9E"),
        Crosshair   = RgbaColor.Parse("#3A424E"),
        Snap        = RgbaColor.Parse("#F0A244"),
        ScaleBar    = RgbaColor.Parse("#9BA5B4"),
        LabelHalo   = RgbaColor.Parse("#15181DD8"),
        Measurement = RgbaColor.Parse("#F07A6A"),
        DefaultInk  = RgbaColor.Parse("#DCE3EB"),
    };
}
