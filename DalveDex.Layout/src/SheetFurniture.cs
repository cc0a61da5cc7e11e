using DalveDex.Geometry;

namespace DalveDex.Layout;

/// <summary>
/// The plan's furniture scales with the sheet. Text heights, band heights and the title block, north
/// arrow and control diagram sizes of a <see cref="SurveyPlanTemplate"/> are multiplied by one linear
/// factor: the page against the template's own paper size (<c>sqrt(page area / paper area)</c>).
/// An explicit scale frozen on the sheet wins over that heuristic.
/// </summary>
public static class SheetFurniture
{
    /// <summary>
    /// Clamp floor for the factor. An explicit sheet scale is clamped to the same floor and ceiling.
    /// </summary>
    public const double MinimumFactor = 0.8;

    /// <summary>Upper clamp for the factor.</summary>
    public const double MaximumFactor = 3.0;

    /// <summary>
    /// Resolve the linear factor for a finalised sheet. Prefer the explicit value a caller already
    /// froze on the sheet; otherwise derive it from the page's area against the template's paper size.
    /// The result is rounded to a multiple of 0.05.
    /// </summary>
    public static double Factor(SurveyPlanTemplate template, PageRect page, double? sheetTemplateScale = null)
    {
        ArgumentNullException.ThrowIfNull(template);

        double raw;
        // A frozen value is used only when finite and positive; anything else falls back to the
        // derived factor.
        if (sheetTemplateScale is { } frozen && double.IsFinite(frozen) && frozen > 0)
        {
            raw = frozen;
        }
        else
        {
            var paper = template.ResolvePaperSize();
            double sheetArea = paper.ShortSideMillimetres * paper.LongSideMillimetres;
            double pageArea = page.Width * page.Height;
            // Taking the square root turns an area ratio into a linear factor: a page of twice the
            // paper's area gives about 1.41, rounded to 1.4.
            raw = sheetArea > 0 && pageArea > 0 ? Math.Sqrt(pageArea / sheetArea) : 1.0;
        }

        // Clamping happens before rounding, so the result stays between 0.8 and 3.0 and is always
        // a multiple of 0.05.
        return Math.Round(Math.Clamp(raw, MinimumFactor, MaximumFactor) / 0.05) * 0.05;
    }

    /// <summary>A copy of <paramref name="template"/> with every template-furniture size scaled by <paramref name="factor"/>.</summary>
    public static SurveyPlanTemplate Scaled(SurveyPlanTemplate template, double factor)
    {
        ArgumentNullException.ThrowIfNull(template);
        // A non-finite factor or one within 0.0005 of 1 returns the same instance, not a copy.
        if (!double.IsFinite(factor) || Math.Abs(factor - 1.0) < 0.0005)
        {
            return template;
        }

        return template with
        {
            TextHeightMillimetres = template.TextHeightMillimetres * factor,
            HeadingHeightMillimetres = template.HeadingHeightMillimetres * factor,
            TitleBlockWidthMillimetres = template.TitleBlockWidthMillimetres * factor,
            TitleBlockHeightMillimetres = template.TitleBlockHeightMillimetres * factor,
            TableRowHeightMillimetres = template.TableRowHeightMillimetres * factor,
            NorthArrowHeightMillimetres = template.NorthArrowHeightMillimetres * factor,
            ControlDiagramHeightMillimetres = template.ControlDiagramHeightMillimetres * factor,
        };
    }
}

/// <summary>Which survey field fills a title block row.</summary>
/// <param name="Label">The row label printed in the title block.</param>
/// <param name="Field">The survey field that fills the row.</param>
public sealed record TitleBlockField(string Label, string Field);
