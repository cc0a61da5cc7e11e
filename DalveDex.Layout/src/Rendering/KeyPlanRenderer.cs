using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Rendering;

namespace DalveDex.Layout.Rendering;

/// <summary>
/// The key plan − a small position diagram locating the survey within its surroundings, and
/// the block carrying its title and scale.
/// </summary>
/// <remarks>
/// Laying the survey out onto the key plan and choosing its scale live in
/// <see cref="KeyPlanFrame"/> and <see cref="KeyPlanComposer"/>; this class is only the drawing.
/// </remarks>
public static class KeyPlanRenderer
{
    /// <summary>The work both <see cref="Compose"/> and <see cref="Draw"/> need.</summary>
    private sealed record Setup(
        PlanScale Scale,
        PlanProjection Projection,
        double TextHeight,
        PageRect Area,
        double ArrowHeight,
        double ArrowX,
        KeyPlanStation? Reference,
        KeyPlanFrameShape Shape,
        PageRect CaptionBox,
        PagePoint[] Outline,
        PageRect? Arrow,
        PagePoint NoteAt,
        List<PageRect> Reserved);

    private static Setup Prepare(PlanLayout layout, PageRect region, KeyPlanContent content)
    {
        var template = layout.Template;

        (ScaleChoice choice, PlanProjection projection) = KeyPlanFrame.Compose(region, content);
        var scale = choice.Scale;

        // The map's own smallest text rule, applied to the key plan's internal scale, so the
        // survey stays legible however small the surroundings are drawn.
        double textHeight = scale.GroundToPage(
            content.TextHeightMetres ?? PlanDrafting.AutomaticTextHeightMetres(scale.Denominator));
        // Page text is held between 1.2 and 5.0 whatever the scale gives, so a 0.8 result is drawn
        // at 1.2 and a 7.0 result at 5.0.
        textHeight = Math.Clamp(textHeight, 1.2, 5.0);

        var area = KeyPlanFrame.DrawingArea(region);
        // The arrow is 12% of the region's height, capped at 12. A region 80 high gives 9.6; one
        // 150 high gives 12.
        double arrowHeight = Math.Min(12, region.Height * 0.12);

        // The reference station is the named one if present, else the first station that has a
        // callout, else the first station. It is null only when there are no stations, and then
        // the arrow is centred on the region.
        var reference = content.Stations.FirstOrDefault(s => s.Id == content.ReferenceStation)
                        ?? content.Stations.FirstOrDefault(s => content.Callouts.Contains(s.Id))
                        ?? (content.Stations.Count > 0 ? content.Stations[0] : null);
        double arrowX = reference is null ? region.Centre.X : projection.ToPage(reference.Position).X;

        // Centred on the survey, roughly, but kept off the frame's edges.
        arrowX = Math.Clamp(arrowX, region.X + arrowHeight * 1.6, region.Right - arrowHeight * 1.6);

        KeyPlanFrameShape shape = layout.Drafting?.KeyPlanFrameShape ?? KeyPlanFrameShape.Rectangle;

        // The captions occupy the block at the region's left, below the drawn area; the drawing
        // must not pass through them.
        var captionBox = new PageRect(region.X + 2, region.Bottom - 12 - 2, 62, 13);

        // The outline must take in every station, proposed station and parcel point. It must also
        // keep clear of the caption block and of a strip 2.4 arrow heights wide at the top, where
        // the arrow stands.
        var outline = KeyPlanFrame.Outline(
            region, shape,
            [.. content.Stations.Select(s => projection.ToPage(s.Position)),
             .. content.ProposedStations.Select(s => projection.ToPage(s.Position)),
             .. content.ParcelPoints.Select(s => projection.ToPage(s.Position))],
            [captionBox, new PageRect(arrowX - arrowHeight * 1.2, region.Y, arrowHeight * 2.4, arrowHeight + 2)]);

        var reserved = new List<PageRect> { captionBox };
        PageRect? arrow = null;
        if (content.Display.NorthArrow)
        {
            // The arrow hangs from the outline's top edge at its own x. Where the outline gives no
            // top there, it hangs from the region's top.
            double top = KeyPlanFrame.TopAt(outline, arrowX) ?? region.Y;
            arrow = new PageRect(arrowX - arrowHeight * 0.7, top, arrowHeight * 1.4, arrowHeight);
            // The reserved space is wider than the arrow by 0.6 arrow heights on each side, so
            // that labels also keep off the arrow's side labels.
            reserved.Add(new PageRect(arrow.Value.X - arrowHeight * 0.6, arrow.Value.Y,
                arrow.Value.Width + arrowHeight * 1.2, arrow.Value.Height));
        }

        // The note about proposed stations, where there are any.
        var noteAt = new PagePoint(region.X + 4, region.Bottom - 12 - template.HeadingHeightMillimetres * 0.6);
        if (content.ProposedStations.Count > 0)
            reserved.Add(new PageRect(noteAt.X, noteAt.Y - textHeight * 0.9, 80, textHeight * 1.1));

        return new Setup(scale, projection, textHeight, area, arrowHeight, arrowX, reference, shape, captionBox,
            outline, arrow, noteAt, reserved);
    }

    /// <summary>The key plan's scene for the region, or <see langword="null"/> if there is nothing to draw.</summary>
    public static KeyPlanScene? Compose(PlanLayout layout, PageRect region, KeyPlanContent content)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(content);
        // An unusable region or empty content yields no scene rather than an empty one. Draw makes
        // the same check, so the two agree.
        if (!region.IsUsable || !content.HasContent) return null;

        var setup = Prepare(layout, region, content);
        return ComposeScene(layout, region, content, setup);
    }

    /// <summary>
    /// The scene for a prepared setup. <see cref="Draw"/> calls this with the very setup it has
    /// already worked out, so <see cref="Compose"/> and <see cref="Draw"/> lay the key plan out
    /// from the one place.
    /// </summary>
    private static KeyPlanScene ComposeScene(PlanLayout layout, PageRect region, KeyPlanContent content, Setup setup)
    {
        // The arrow's point is decided where the arrow is: its own size, beneath its own top.
        PagePoint? arrowPoint = content.Display.NorthArrow
            ? new PagePoint(setup.ArrowX, (KeyPlanFrame.TopAt(setup.Outline, setup.ArrowX) ?? region.Y) + setup.ArrowHeight)
            : null;

        return KeyPlanComposer.Compose(content, setup.Projection, setup.Area,
            setup.TextHeight, layout.Cased, setup.Reserved,
            arrowPoint, setup.Reference?.Id);
    }

    /// <summary>Draws the key plan into <paramref name="region"/>.</summary>
    public static void Draw(
        IDrawingSurface surface, PageTransform transform, PlanLayout layout,
        PageRect region, KeyPlanContent content, bool drawFrame)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(content);
        if (!region.IsUsable || !content.HasContent) return;

        var template = layout.Template;
        var ink = ControlSymbols.Ink;
        var boundary = ChartingRenderer.Colour(template.BoundaryColour, ink);
        // White paper is what beacons and symbols are filled with, so that lines beneath them are
        // hidden.
        var paper = RgbaColor.Parse("#FFFFFF");
        double rule = template.RuleWidthMillimetres;

        // Prepare runs once here, and the same setup feeds both the frame drawing and
        // ComposeScene. This keeps the frame, the arrow and the scene from diverging.
        var setup = Prepare(layout, region, content);
        double textHeight = setup.TextHeight;
        double arrowHeight = setup.ArrowHeight;

        using (surface.BeginLayer("CONTROL-FRAME"))
        {
            if (drawFrame && setup.Shape != KeyPlanFrameShape.None)
            {
                var screen = setup.Outline.Select(transform.ToScreen).ToArray();
                surface.DrawPolyline(screen,
                    new StrokeStyle(ChartingRenderer.Colour(template.FrameColour, ink),
                        transform.ToPixels(rule * 1.4), LineStyle.Solid), closed: true);
            }

            // The title in the template's own heading face, and the scale beneath it.
            var captionStyle = layout.Styled(PlanFontRole.Header,
                new TextStyle(ink, transform.ToPixels(template.HeadingHeightMillimetres)));
            // The title sits 6.6 above the region's bottom, and the scale line sits 1.4 heading
            // heights below it, both inside the reserved caption block.
            double captionTop = region.Bottom - 6.6;
            surface.DrawText(transform.ToScreen(new PagePoint(region.X + 4, captionTop)),
                layout.Cased(content.Title), captionStyle);
            surface.DrawText(transform.ToScreen(new PagePoint(region.X + 4,
                    captionTop + template.HeadingHeightMillimetres * 1.4)),
                layout.Cased("SCALE:- " + KeyPlanFrame.ScaleText(setup.Scale)),
                layout.Styled(PlanFontRole.Scale, captionStyle));

            if (setup.Arrow is { } arrow)
            {
                NorthArrowStyles.Resolve(template.NorthArrowStyle).Draw(surface, transform, arrow, ink, rule * 1.2);

                var labelStyle = new TextStyle(ink, transform.ToPixels(template.TextHeightMillimetres),
                    TextAnchor.Centre);
                if (template.NorthArrowLeftLabel.Length > 0)
                    surface.DrawText(transform.ToScreen(new PagePoint(arrow.X, arrow.Y + arrowHeight * 0.3)),
                        template.NorthArrowLeftLabel, labelStyle);
                if (template.NorthArrowRightLabel.Length > 0)
                    surface.DrawText(transform.ToScreen(new PagePoint(arrow.Right, arrow.Y + arrowHeight * 0.3)),
                        template.NorthArrowRightLabel, labelStyle);
            }
        }

        var scene = ComposeScene(layout, region, content, setup);
        Paint(surface, transform, layout, scene, ink, boundary, paper, rule);

        // Proposed stations are noted beneath the drawing, where space has been reserved for it.
        if (content.ProposedStations.Count > 0)
        {
            var noteStyle = layout.Styled(PlanFontRole.Header,
                new TextStyle(ink, transform.ToPixels(textHeight * 0.85)));
            // The note is built from the non-digit prefix of the first proposed station's id. For
            // example, "P12" gives "P". An id that starts with a digit gives an empty prefix and
            // falls back to "NL".
            string prefix = new(content.ProposedStations[0].Id.TakeWhile(c => !char.IsDigit(c)).ToArray());
            using (surface.BeginLayer("CONTROL-LABELS"))
                surface.DrawText(transform.ToScreen(setup.NoteAt),
                    layout.Cased((prefix.Length > 0 ? prefix : "NL") + " stations are proposed (calculated)"), noteStyle);
        }
    }

    /// <summary>
    /// Paints a composed key-plan scene. Used from <see cref="Draw"/>, and directly to draw a
    /// scene composed ahead of time. <paramref name="parcelInk"/> is the colour given to the
    /// parcel's own geometry, where <paramref name="ink"/> is the colour of the lines drawn beside it.
    /// </summary>
    public static void Paint(IDrawingSurface surface, PageTransform transform, PlanLayout layout,
        KeyPlanScene scene, RgbaColor ink, RgbaColor parcelInk, RgbaColor paper, double rule)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(scene);

        // Calculated work, the proposed traverse among it, is blue. Deeded corners ("beacon")
        // are drawn through ChartingRenderer.DrawSquareBeacon, other symbols through ControlSymbols.
        RgbaColor Colour(SceneInk m) => ControlMapColours.For(m, ink, parcelInk);

        var area = scene.Area;

        // Non-leader lines go first and leaders are drawn after the symbols, so leaders stay
        // visible over symbol fills.
        foreach (var line in scene.Lines.Where(l => !IsLeader(l)))
        {
            using var _ = surface.BeginLayer(line.Layer);
            var style = new StrokeStyle(Colour(line.Ink), transform.ToPixels(rule * line.Weight),
                line.Dashed ? LineStyle.Dashed : LineStyle.Solid);
            surface.DrawLine(transform.ToScreen(line.A), transform.ToScreen(line.B), style);
        }

        using (surface.BeginLayer("CONTROL-TRAVERSE"))
        {
            var arcStyle = new StrokeStyle(ControlMapColours.Blue(), transform.ToPixels(rule * 1.2));
            foreach (var arc in scene.Arcs)
                surface.DrawArc(transform.ToScreen(arc.Centre), transform.ToPixels(arc.Radius),
                    arc.StartAngle, arc.Sweep, arcStyle);
        }

        foreach (var sym in scene.Symbols)
        {
            // Symbols outside the drawing area are skipped, while lines, arcs and texts are drawn
            // unclipped.
            if (!area.Contains(sym.At)) continue;
            if (sym.Symbol == "beacon")
            {
                using var _ = surface.BeginLayer("CONTROL-CAL");
                ChartingRenderer.DrawSquareBeacon(surface, transform, sym.At,
                    ControlSymbols.Ink, rule, sym.Size, paper);
            }
            else
            {
                using var _ = surface.BeginLayer("CONTROL");
                ControlSymbols.Resolve(sym.Symbol).Draw(surface, transform.ToScreen(sym.At),
                    transform.ToPixels(sym.Size), ControlSymbols.Ink, paper, transform.ToPixels(rule * 1.1));
            }
        }

        // Leaders last, over the symbols.
        foreach (var line in scene.Lines.Where(IsLeader))
        {
            using var _ = surface.BeginLayer(line.Layer);
            surface.DrawLine(transform.ToScreen(line.A), transform.ToScreen(line.B),
                new StrokeStyle(Colour(line.Ink), transform.ToPixels(rule * line.Weight)));
        }

        foreach (var arrow in scene.Arrows)
        {
            using var _ = surface.BeginLayer(arrow.Layer);
            // Back is the unit vector (X, Y) from the tip toward the tail. The barbs
            // sit one arrow size back, each offset by 0.31 of the size either side. A size of 4
            // gives a head 4 long and 2.48 wide.
            var (backX, backY) = arrow.Back;
            double width = arrow.Size * 0.31;
            var left = new PagePoint(arrow.Tip.X + backX * arrow.Size - backY * width, arrow.Tip.Y + backY * arrow.Size + backX * width);
            var right = new PagePoint(arrow.Tip.X + backX * arrow.Size + backY * width, arrow.Tip.Y + backY * arrow.Size - backX * width);

            var points = new[] { transform.ToScreen(arrow.Tip), transform.ToScreen(left), transform.ToScreen(right) };
            // The head is filled first and then outlined in the same ink, so its edge stays crisp
            // at small sizes.
            surface.FillPolygon(points, Colour(arrow.Ink));
            surface.DrawPolyline(points, new StrokeStyle(Colour(arrow.Ink), transform.ToPixels(rule * 0.7)), closed: true);
        }

        foreach (var text in scene.Texts)
        {
            using var _ = surface.BeginLayer(text.Layer);
            // Calculated text is blue; control labels take the symbols' ink.
            var colour = text.Ink == SceneInk.Control ? ControlMapColours.Blue()
                : text.Layer is "CONTROL-LABELS" or "CONTROL" ? ControlSymbols.Ink
                : Colour(text.Ink);
            var style = layout.Styled(text.Role, new TextStyle(colour, transform.ToPixels(text.Height),
                text.Anchor, RotationRadians: text.Rotation));
            surface.DrawText(transform.ToScreen(text.At), text.Text, style);
        }
    }

    /// <summary>
    /// Any line counts as a leader unless it is owned by "cal", by a "chain:" owner, or by a "leg:"
    /// owner on the traverse layer. A "leg:" line on any other layer is still a leader. Owner must
    /// not be null.
    /// </summary>
    private static bool IsLeader(SceneLine line) =>
        line.Owner is not "cal" && !line.Owner.StartsWith("chain:", StringComparison.Ordinal)
        && !(line.Owner.StartsWith("leg:", StringComparison.Ordinal) && line.Layer == "CONTROL-TRAVERSE");
}
