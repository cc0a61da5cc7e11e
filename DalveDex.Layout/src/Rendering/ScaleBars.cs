using DalveDex.Core.Styling;
using DalveDex.Rendering;

namespace DalveDex.Layout.Rendering;

/// <summary>A scale bar row's identifier, plan-side label and one-line description — the
/// designer's scale bar picker shows these without hard-coding the list again.</summary>
public sealed record ScaleBarStyleInfo(string Name, string Title, string Description, bool UsesSegments);

/// <summary>The survey plan's graphic scale bar: a strip of segments whose round-number ground
/// length (1, 2 or 5 times a power of ten) follows from the plan's scale and the bar's width on
/// the page.</summary>
public static class ScaleBars
{
    /// <summary>Fewest segments.</summary>
    public const int MinimumSegments = 2;

    /// <summary>Most segments.</summary>
    public const int MaximumSegments = 8;

    /// <summary>The segment count a plan starts with.</summary>
    public const int DefaultSegments = 4;

    /// <summary>
    /// The strip height as a multiple of the template's text height; 0.6153846... is 8/13.
    /// </summary>
    private const double RulerHeightFactor = 0.6153846153846154;
    /// <summary>
    /// The strip's top sits halfway down the bar's frame, leaving the upper half for labels.
    /// </summary>
    private const double RulerTopFactor = 0.5;
    /// <summary>
    /// Line weight multipliers on the template's rule width: heavier for the single minimal line,
    /// lighter for segment outlines.
    /// </summary>
    private const double MinimalRuleFactor = 1.2;
    private const double AuthoredRuleFactor = 0.8;
    /// <summary>
    /// Page millimetres between the labels' baseline and the top of the strip.
    /// </summary>
    private const double LabelGap = 0.9;

    /// <summary>The catalogue, in the layout designer's picker order.</summary>
    public static IReadOnlyList<ScaleBarStyleInfo> Styles { get; } =
    [
        new("Checkered", "Checkered (alternating double strip)", "Two rows of alternating black and white blocks with a subdivided start.", UsesSegments: false),
        new("Plain", "Line with ticks", "A single line with end and middle ticks and the scale written beside it.", UsesSegments: false),
        new("Alternating", "Alternating black and white", "One strip of segments, alternately black and white.", UsesSegments: true),
        new("Boxed", "Boxed segments", "An outlined strip divided into segments, no fill.", UsesSegments: true),
        new("Minimal", "Minimal", "A thin line from zero to the length, with two labels.", UsesSegments: false)
    ];

    /// <summary>Resolve a style name to its catalogue row; unknown names fall back to the
    /// "Plain" row so a hand-edited template can never blank the scale bar.</summary>
    public static ScaleBarStyleInfo Info(string name) =>
        Styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Styles[1];

    /// <summary>Clamp a requested segment count into the supported range.</summary>
    public static int ClampSegments(int segments) => segments <= 0 ? DefaultSegments : Math.Clamp(segments, MinimumSegments, MaximumSegments);

    /// <summary>The round-number ground length of one segment: the stated width over the segment
    /// count plus three tenths, taken to ground and rounded DOWN to 1, 2 or 5 times a power of
    /// ten, so the bar never overstates the scale.</summary>
    public static double SegmentMetres(PlanScale scale, double widthMillimetres, int segments)
    {
        // The extra 0.3 of a segment leaves slack so rounding never makes the bar wider than the
        // stated width. For example, a 100 mm width with 4 segments at 1:500 gives 100 / 4.3 ≈
        // 23.26 mm, about 11.6 m on the ground, rounded down to 10 m, which draws as 20 mm per
        // segment and 80 mm in all.
        return RoundDown(scale.PageToGround(widthMillimetres / (segments + 0.3)));
    }

    /// <summary>Draw the scale bar strip for a committed layout. Control plans and key plan
    /// sheets draw in near-black, other plans in the template's text colour.
    /// <paramref name="style"/> names the strip: "Minimal" draws a single line with two labels,
    /// "Alternating" fills the segments alternately, any other name draws outlined segments;
    /// <paramref name="segments"/> is the requested segment count, clamped to the supported
    /// range.</summary>
    public static void Draw(IDrawingSurface surface, PlanLayout layout, PageTransform transform, string style, int segments)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(layout);
        var template = layout.Template;
        // Control plans and key plan sheets always draw in near-black, whatever the template's
        // text colour says.
        var print = layout.Drafting?.PlanMode == SurveyPlanMode.Control ||
                    template.Composition == PlanComposition.KeyPlanSheet;
        var drawn = print ? RgbaColor.Parse("#111111") : ChartingRenderer.Colour(template.TextColour, RgbaColor.Parse("#111111"));
        // The light fill for every second block of the "Alternating" style.
        var lightFill = RgbaColor.Parse("#FFFFFF");

        var bar = layout.ScaleBar;
        var scale = layout.Scale.Scale;
        var minimal = string.Equals(style, "Minimal", StringComparison.OrdinalIgnoreCase);
        // "Minimal" always draws one span, whatever segment count is asked for.
        var count = minimal ? 1 : ClampSegments(segments);
        var segmentMetres = SegmentMetres(scale, bar.Width, count);
        var segmentWidth = scale.GroundToPage(segmentMetres);
        // A zero, negative or non-finite width means an unusable scale, and the bar is skipped
        // without drawing anything.
        if (segmentWidth <= 0 || !double.IsFinite(segmentWidth)) return;
        var totalWidth = segmentWidth * count;
        // The bar is centred on the frame, so the shortfall left by rounding down is split evenly
        // between both ends.
        var originX = bar.Centre.X - totalWidth / 2;
        var barH = minimal ? 0 : template.TextHeightMillimetres * RulerHeightFactor;
        var top = bar.Y + bar.Height * RulerTopFactor;
        var outlineWeight = transform.ToPixels(template.RuleWidthMillimetres *
                                               (minimal ? MinimalRuleFactor : AuthoredRuleFactor));
        var outline = new StrokeStyle(drawn, outlineWeight);
        var label = layout.Styled(PlanFontRole.Scale,
            new TextStyle(drawn, transform.ToPixels(layout.ScaleTextHeight), TextAnchor.Centre));

        // Labels always use the invariant culture, so the decimal point does not change with the
        // user's locale.
        string F(double metres) => metres.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        var labelY = top - LabelGap;
        void Tick(double x, string text, double up, double down)
        {
            surface.DrawLine(transform.ToScreen(new PagePoint(x, top - up)),
                             transform.ToScreen(new PagePoint(x, top + barH + down)), outline);
            // The label is lifted by the same amount as the tick overshoot above the line, so it
            // clears the tick.
            surface.DrawText(transform.ToScreen(new PagePoint(x, labelY - up)), layout.Cased(text), label);
        }

        if (minimal)
        {
            // A single line marked "0" and the length, no segments.
            surface.DrawLine(
                transform.ToScreen(new PagePoint(originX, top)),
                transform.ToScreen(new PagePoint(originX + totalWidth, top)), outline);
            Tick(originX, "0", 0.8, 0.8);
            // The unit is written only on the end label.
            Tick(originX + totalWidth, F(segmentMetres) + " m", 0.8, 0.8);
            return;
        }

        var alternating = string.Equals(style, "Alternating", StringComparison.OrdinalIgnoreCase);
        for (var i = 0; i < count; i++)
        {
            var segment = new PageRect(originX + i * segmentWidth, top, segmentWidth, barH);
            var (point, size) = transform.ToScreen(segment);
            surface.DrawRectangle(point, size, outline,
                alternating ? (i % 2 == 0 ? drawn : lightFill) : null);
        }

        // A label at each segment end; the unit only on the last one.
        for (var tick = 0; tick <= count; tick++)
            surface.DrawText(
                transform.ToScreen(new PagePoint(originX + tick * segmentWidth, labelY)),
                layout.Cased(tick == count
                    ? F(segmentMetres * tick) + " m"
                    : F(segmentMetres * tick)),
                label);
    }

    /// <summary>Round a positive value DOWN to 1, 2 or 5 times a power of ten. Non-finite or
    /// non-positive input rounds to 1 rather than throwing.</summary>
    private static double RoundDown(double metres)
    {
        if (!double.IsFinite(metres) || metres <= 0) return 1;
        // For example, 11.6 gives a power of 10 and a unit of 1.16, which rounds down to 1, so 10;
        // 0.037 gives 0.01 and 3.7, so 0.02.
        var power = Math.Pow(10, Math.Floor(Math.Log10(metres)));
        var unit = metres / power;
        return (unit >= 5 ? 5 : unit >= 2 ? 2 : 1) * power;
    }
}
