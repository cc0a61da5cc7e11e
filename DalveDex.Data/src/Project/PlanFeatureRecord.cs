using System.Collections.Generic;

namespace DalveDex.Data.Project;

/// <summary>
/// One planned linear feature as stored in a project: its kind, name, corridor width and traced points,
/// together with how it is placed and drawn on the plan sheet.
/// </summary>
/// <remarks>
/// <para>
/// <b>Per-end extensions.</b> <see cref="ExtendStartMetres"/> and <see cref="ExtendEndMetres"/> carry how far
/// each end of the line is continued, as a length, leaving the traced <see cref="Points"/> as set out.
/// </para>
/// <para>
/// <b>Edge placement.</b> <see cref="Placement"/> says which part of the feature is drawn; a plain feature
/// uses <c>Centreline</c>.
/// </para>
/// </remarks>
public sealed record PlanFeatureRecord(
    string Kind,
    string Name,
    double WidthMetres,
    IReadOnlyList<double[]> Points)
{
    /// <summary>
    /// Gets the construction status, <c>Existing</c> by default.
    /// </summary>
    public string Status { get; init; } = "Existing";

    /// <summary>
    /// Gets which part of the feature this layer draws, <c>Centreline</c> by default.
    /// </summary>
    public string Placement { get; init; } = "Centreline";

    /// <summary>
    /// Gets the side the feature runs along, +1 by default.
    /// </summary>
    public int Side { get; init; } = 1;

    /// <summary>
    /// Gets the gap between the end of the feature and the edge it is drawn at.
    /// </summary>
    public double OffsetMetres { get; init; }

    /// <summary>
    /// Gets how far the run is continued, as a length, past its first point.
    /// </summary>
    public double ExtendStartMetres { get; init; }

    /// <summary>As <see cref="ExtendStartMetres"/>, past the last point.</summary>
    public double ExtendEndMetres { get; init; }

    /// <summary>
    /// Gets the start of the edge strip the feature is drawn against, as stored text.
    /// </summary>
    public string EdgeFrom { get; init; }

    /// <summary>
    /// Gets the other end of the same edge strip, as stored text.
    /// </summary>
    public string EdgeTo { get; init; }

    /// <summary>
    /// Gets this layer's visual weight, in millimetres on the sheet, or <see langword="null"/> when not set.
    /// </summary>
    public double? LineWidthMillimetres { get; init; } =
        null;

    /// <summary>
    /// Gets the display colour as stored text.
    /// </summary>
    public string Colour { get; init; }

    /// <summary>
    /// Gets the dash length, in millimetres on the sheet.
    /// </summary>
    public double DashMillimetres { get; init; } = 3;

    /// <summary>
    /// Gets the gap length between dashes, in millimetres on the sheet.
    /// </summary>
    public double GapMillimetres { get; init; } = 2;

    /// <summary>
    /// Gets the along-line position of the layer's on-plan label, 0.5 by default.
    /// </summary>
    public double LabelPosition { get; init; } =
        0.5;
}
