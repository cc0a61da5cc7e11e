namespace DalveDex.Layout.Templates;

/// <summary>
/// Spacing of a sheet template's heading column and title-block rows, measured
/// between the items' faces, so that a redesigned block keeps its look. A section
/// gap (next to a scale bar) is kept apart from a plain line gap.
/// </summary>
public sealed record TemplateSpacing(double LineGap, double SectionGap,
    double RowGap, double ColumnGap)
{
    /// <summary>Gaps above single items, keyed by the item's id, overriding the
    /// gap of the item's kind.</summary>
    public IReadOnlyDictionary<string, double> Gaps { get; init; } = new Dictionary<string, double>(StringComparer.Ordinal);

    /// <summary>The visible items of the drawing's heading column, top to bottom.</summary>
    public static IReadOnlyList<int> Heading(SheetTemplate template)
        => Column(template, "heading");

    /// <summary>The title block's rows whose id starts with "firm.", top to bottom.</summary>
    public static IReadOnlyList<int> BandRows(SheetTemplate template)
        => Column(template, "titleblock", "firm.");

    /// <summary>Returns the spacing kept on a template, or measures it; a kind
    /// of gap that does not occur falls back to 3 mm.</summary>
    public static TemplateSpacing Measure(SheetTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // A spacing kept on the template wins over measuring, so a template that has been through
        // Apply reports the spacing it was given, not one measured from its items.
        if (template.Spacing is { } kept)
        {
            return kept;
        }

        var sections = new List<double>();
        var lines = new List<double>();
        var rows = new List<double>();
        var heading = Heading(template);
        for (var i = 1; i < heading.Count; i++)
        {
            var gap = Gap(template, heading[i - 1], heading[i]);
            (IsSection(template, heading[i - 1], heading[i]) ? sections : lines).Add(gap);
        }

        var bandRows = BandRows(template);
        for (var i = 1; i < bandRows.Count; i++)
        {
            rows.Add(Gap(template, bandRows[i - 1], bandRows[i]));
        }

        // The band's text indent from its own left face, or the standard
        // panel inset where the drawing has no band to measure.
        var indent = 4.0;
        if (bandRows.Count > 0 && Band(template) is { } band
            && TemplateLayout.Box(template.Entities[bandRows[0]], template.PaperWidthMillimetres,
                    template.PaperHeightMillimetres) is { } first)
        {
            // The indent is measured from the topmost row against the band's left face. It is
            // negative if the row sits left of the band.
            indent = first.X - band.X;
        }

        return new(
            Median(lines, 3), Median(sections, 3), Median(rows, 3),
            System.Math.Round(indent, 2));
    }

    /// <summary>Moves a template's heading column and title-block rows so their
    /// gaps match the given spacing, and keeps the spacing on the result so it
    /// survives a save and a reload. The order of the items is untouched and
    /// hidden items stay where they are.</summary>
    public static SheetTemplate Apply(SheetTemplate template, TemplateSpacing spacing)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(spacing);
        // Apply works on a copy so the input template's list stays unchanged. Later boxes read the
        // moved copies.
        var entities = template.Entities.ToList();
        var w = template.PaperWidthMillimetres;
        var h = template.PaperHeightMillimetres;

        void Stack(IReadOnlyList<int> order, Func<int, int, double> gapFor, double? left)
        {
            for (var position = 0; position < order.Count; position++)
            {
                var index = order[position];
                var dx = 0.0;
                // A horizontal move happens only when a left edge is given. The heading passes
                // none, so heading items keep their x.
                if (left is { } indent && TemplateLayout.Box(entities[index], w, h) is { } box)
                {
                    dx = indent - box.X;
                }

                var dy = 0.0;
                if (position > 0
                    && TemplateLayout.Box(entities[order[position - 1]], w, h) is { } above
                    && TemplateLayout.Box(entities[index], w, h) is { } here)
                {
                    // This reads the box of the item above from entities, which was already moved
                    // earlier in this loop, so each shift carries down the column. A negative gap
                    // is raised to 0 so an item never overlaps the one above. For example,
                    // above.Bottom 20, gap 3 and here.Y 25 give dy = -2.
                    dy = above.Bottom + System.Math.Max(0, gapFor(order[position - 1], index)) - here.Y;
                }

                // Points are stored as fractions of the paper, so the millimetre shifts are
                // divided by the paper size. For example, dx 2 mm on a 420 mm wide sheet adds
                // about 0.0048.
                entities[index] = entities[index] with
                {
                    Points = new PointList(entities[index].Points
                        .Select(p => new[] { p[0] + dx / w, p[1] + dy / h }).ToList()),
                };
            }
        }

        Stack(Heading(template), (a, b) =>
            spacing.Gaps.TryGetValue(entities[b].Id ?? string.Empty, out var gap) ? gap
            : IsSection(template, a, b) ? spacing.SectionGap : spacing.LineGap, default);
        var bandRule = Band(template);
        Stack(BandRows(template), (_, b) =>
            spacing.Gaps.TryGetValue(entities[b].Id ?? string.Empty, out var gap) ? gap
            : spacing.RowGap, bandRule is { } inBand ? inBand.X + spacing.ColumnGap : null);
        return template with { Entities = entities, Spacing = spacing };
    }

    /// <summary>The gap above a heading item, named by the item above it and the
    /// item itself, or the item's name alone where nothing is above it.</summary>
    public static string Describe(SheetTemplate template, int lower)
    {
        // This assumes every text item has text. Any other kind is named as a scale bar.
        static string Name(SheetTemplate t, int i) => t.Entities[i].Kind == TemplateEntityKind.Text ? t.Entities[i].Text! : "Scale bar";
        ArgumentNullException.ThrowIfNull(template);
        var order = Heading(template).ToList();
        // An item that is not in the heading gets -1 here and is named alone, the same as the top
        // item.
        var position = order.IndexOf(lower);
        return position <= 0 ? Name(template, lower) : Name(template, order[position - 1]) + " → " + Name(template, lower);
    }

    /// <summary>The blank gap between two consecutive items' measured faces.</summary>
    public static double Gap(SheetTemplate template, int a, int b)
    {
        ArgumentNullException.ThrowIfNull(template);
        var w = template.PaperWidthMillimetres;
        var h = template.PaperHeightMillimetres;
        // This throws if either item has no box. The result is negative when the items overlap.
        return TemplateLayout.Box(template.Entities[b], w, h)!.Value.Y
            - TemplateLayout.Box(template.Entities[a], w, h)!.Value.Bottom;
    }

    /// <summary>"3.0 mm", in the current culture.</summary>
    public static string Format(double millimetres)
        => millimetres.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " mm";

    /// <summary>The visible items of a group, top to bottom: texts and scale bars,
    /// or the items whose id starts with the prefix.</summary>
    private static List<int> Column(SheetTemplate template, string group, string? idPrefix = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        var w = template.PaperWidthMillimetres;
        var h = template.PaperHeightMillimetres;
        // Ordering needs every selected item to have a box, or it throws.
        return Enumerable.Range(0, template.Entities.Count)
            .Where(i => template.Entities[i].Group == group && !template.Entities[i].Hidden
                && (idPrefix is null
                    ? template.Entities[i].Kind is TemplateEntityKind.Text or TemplateEntityKind.ScaleBar
                    : (template.Entities[i].Id ?? string.Empty).StartsWith(idPrefix, StringComparison.Ordinal)))
            .OrderBy(i => TemplateLayout.Box(template.Entities[i], w, h)!.Value.Y)
            .ToList();
    }

    /// <summary>The template's title-block region, in millimetres.</summary>
    private static PageRect? Band(SheetTemplate template)
    {
        var region = template.Regions.FirstOrDefault(r => r.Kind == TemplateRegionKind.TitleBlock);
        return region is null ? null
            : new PageRect(region.X * template.PaperWidthMillimetres,
                region.Y * template.PaperHeightMillimetres,
                region.Width * template.PaperWidthMillimetres,
                region.Height * template.PaperHeightMillimetres);
    }

    /// <summary>A section is a scale bar either above its gap or below it.</summary>
    private static bool IsSection(SheetTemplate template, int a, int b)
        => template.Entities[a].Kind == TemplateEntityKind.ScaleBar
            || template.Entities[b].Kind == TemplateEntityKind.ScaleBar;

    /// <summary>The median of a kind's gaps, rounded to a hundredth, or the fallback.</summary>
    private static double Median(List<double> values, double fallback)
    {
        // A kind with no gaps falls back to the given value, 3 mm from Measure.
        if (values.Count == 0)
        {
            return fallback;
        }

        values.Sort();
        // With an even count this takes the upper of the two middle values. For example, {2, 3, 5,
        // 6} gives 5.
        return System.Math.Round(values[values.Count / 2], 2, MidpointRounding.AwayFromZero);
    }
}
