using System.Globalization;
using DalveDex.Geometry;

namespace DalveDex.Layout;

/// <summary>
/// What the survey needs, before a scale is chosen: the ground it covers and the page it must print on.
/// </summary>
/// <param name="Extent">The ground covered by the survey, in metres.</param>
/// <param name="DrawingArea">The printable area the survey must fit with room to spare — not the whole sheet.</param>
/// <param name="CandidateDenominators">The scales the engine may choose from. It suggests one; it never silently scales the survey.</param>
/// <param name="BreathingSpace">Minimum breathing space: the fraction of the drawing area left free around the survey.</param>
public sealed record ScaleRequest(
    BoundingBox Extent,
    PageRect DrawingArea,
    IReadOnlyList<int>? CandidateDenominators = null,
    double BreathingSpace = 0.08);

/// <summary>
/// The chosen scale and why, so the caller — and the person reading the survey — can see the decision.
/// </summary>
/// <param name="Scale">The chosen map scale.</param>
/// <param name="IsStandard">True if the scale is one of the offered standards; false if it had to be computed to fit.</param>
/// <param name="FillFraction">How much of the drawing area the survey fills at the chosen scale, from 0 to 1.</param>
/// <param name="Explanation">A plain-language account of the decision, including any warning about an unsuitable scale.</param>
public sealed record ScaleChoice(PlanScale Scale, bool IsStandard, double FillFraction, string Explanation);

/// <summary>
/// Chooses the map scale that fits the survey into the drawing area, and always says why.
/// </summary>
/// <remarks>
/// This is pure logic: no page is composed and nothing is drawn. It decides the number the drawing is
/// built against. <see cref="PlanScale"/> carries the arithmetic; this explains the choice.
/// </remarks>
public static class ScaleEngine
{
    /// <summary>
    /// The minimum fraction of the drawing area the survey should fill. Below it the scale still prints,
    /// but the explanation warns that the sheet is larger than the survey needs.
    /// </summary>
    /// <remarks>
    /// Comparing linear size rather than area is deliberate: it is what the explanation states, so the
    /// warning is never contradicted by the arithmetic behind it.
    /// </remarks>
    public const double SparseFillThreshold = 0.25;

    /// <summary>
    /// Choose the scale for a survey.
    /// </summary>
    /// <remarks>
    /// The largest linear dimension decides, because width and height share one scale: dividing the ground
    /// extent by the printable size on each axis and taking the larger gives the smallest ground-to-page
    /// shrink that fits both. The chosen denominator is therefore the smallest candidate at or above that
    /// requirement; if none fits, a scale is computed with <see cref="PlanScale.NextRoundScale"/> and the
    /// choice is flagged as not standard.
    /// </remarks>
    /// <exception cref="ArgumentException">The drawing area has no usable size, so there is nowhere to put the survey.</exception>
    public static ScaleChoice Choose(ScaleRequest request)
    {

        ArgumentNullException.ThrowIfNull(request);

        if (!request.DrawingArea.IsUsable)
        {
            throw new ArgumentException("The drawing area has no usable size; there is nowhere to place the survey.", nameof(request));
        }

        // The margin applies on both sides of each axis, so it is capped at 0.4 to leave at least
        // a fifth of the area; with the default 0.08 a 200 mm wide area keeps 168 mm.
        double margin = Math.Clamp(request.BreathingSpace, 0.0, 0.4);
        double usableWidth = request.DrawingArea.Width * (1.0 - (2.0 * margin));
        double usableHeight = request.DrawingArea.Height * (1.0 - (2.0 * margin));
        // Negative extents are treated as zero, so an inverted box falls into the single-point
        // case instead of producing a negative requirement.
        double extentWidth = Math.Max(request.Extent.Width, 0.0);
        double extentHeight = Math.Max(request.Extent.Height, 0.0);

        if (extentWidth <= 0.0 && extentHeight <= 0.0)
        {
            // Nothing to fit and nothing to infer from: a single point has no extent.
            return new ScaleChoice(PlanScale.FromDenominator(500), IsStandard: true, FillFraction: 0.0, "A single point has no extent to fit, so a nominal 1:500 was used.");
        }

        // A one-dimensional survey (a straight line) must still fit its other axis: an extent
        // insisting on a 1:50000 would otherwise slip through with zero height.
        double widthRequired = extentWidth > 0.0 ? extentWidth * 1000.0 / usableWidth : 0.0;
        // The factor 1000 converts metres to millimetres, so this is the denominator needed on
        // this axis: 84 m of ground across 168 mm needs 1:500.
        double heightRequired = extentHeight > 0.0 ? extentHeight * 1000.0 / usableHeight : 0.0;
        // The stricter axis wins, because one scale serves both; a 1:400 width and a 1:700 height
        // need 1:700.
        double required = Math.Max(widthRequired, heightRequired);

        // An empty or absent candidate list falls back to the standard denominators rather than
        // failing.
        var candidates = request.CandidateDenominators is { Count: > 0 } ? request.CandidateDenominators : PlanScale.StandardDenominators;
        // Sorting ascending makes the first match the largest scale that fits; zero, negative and
        // repeated denominators are dropped first.
        foreach (int candidate in candidates.Where(c => c > 0).Distinct().OrderBy(c => c).ToArray())
        {
            // The small tolerance lets a candidate equal to the requirement pass despite rounding
            // in the division.
            if (candidate + 1e-9 >= required)
            {
                var scale = PlanScale.FromDenominator(candidate);
                // Fill is measured against the whole drawing area, not the area after the margin,
                // so a tight fit reports below 100%.
                double fill = FillFraction(scale, extentWidth, extentHeight, request.DrawingArea);
                return new ScaleChoice(scale, IsStandard: true, fill, Describe(scale, fill, standard: true));
            }
        }

        // Reached only when every candidate is too small for the survey, so the result is flagged
        // as not standard.
        var computed = PlanScale.NextRoundScale(required);
        double computedFill = FillFraction(computed, extentWidth, extentHeight, request.DrawingArea);
        return new ScaleChoice(computed, IsStandard: false, computedFill, Describe(computed, computedFill, standard: false));
    }

    /// <summary>True if the survey extent fits the drawing area at this scale, with the breathing space left free.</summary>
    public static bool Fits(PlanScale scale, BoundingBox extent, PageRect drawingArea, double breathingSpace = 0.08)
    {

        double margin = Math.Clamp(breathingSpace, 0.0, 0.4);
        double usableWidth = drawingArea.Width * (1.0 - (2.0 * margin));
        double usableHeight = drawingArea.Height * (1.0 - (2.0 * margin));

        // Fits tests against the usable size after the margin, the same reduction Choose applies.
        return scale.GroundToPage(extent.Width) <= usableWidth + 1e-9
            && scale.GroundToPage(extent.Height) <= usableHeight + 1e-9;
    }

    private static double FillFraction(PlanScale scale, double groundWidth, double groundHeight, PageRect area)

    {

        // A zero-sized axis contributes no fill rather than dividing by zero.
        double byWidth = area.Width > 0.0 ? scale.GroundToPage(groundWidth) / area.Width : 0.0;
        double byHeight = area.Height > 0.0 ? scale.GroundToPage(groundHeight) / area.Height : 0.0;
        // The larger linear ratio is reported, matching the linear comparison made against the
        // sparse threshold.
        return Math.Max(byWidth, byHeight);
    }

    private static string Describe(PlanScale scale, double fill, bool standard)
    {
        // The percentage follows the current culture, so the explanation text differs between
        // locales.
        string percent = (fill * 100.0).ToString("F0", CultureInfo.CurrentCulture);
        if (!standard)
        {
            return $"The survey is too large for any offered scale, so {scale} was computed; " +
                $"it fills {percent}% of the drawing area.";
        }

        // Only standard choices get the sparse warning; a computed scale already fills the area
        // closely.
        if (fill < SparseFillThreshold)
        {
            return $"{scale} is the largest standard scale that fits, but the survey fills only {percent}% of the sheet — a smaller sheet may suit it better.";
        }

        return $"{scale} is the largest standard scale that fits, filling {percent}% of the drawing area.";
    }
}
