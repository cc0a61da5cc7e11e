/*
 * Builds sheet templates and moves them onto other paper sizes; entity points and region edges are
 * stored as fractions of the paper, and millimetres only appear while computing. Box turns an
 * entity into a millimetre rectangle, and Effective resolves Auto anchors from where that
 * rectangle sits on the sheet. ConvertTo uses both to move every entity and region onto the new
 * paper, then trims the drawing area against the moved items. Compose builds the built-in layouts
 * and tags each item with a group and anchors, which ConvertTo later reads to decide how the item
 * moves.
 */
using System.Text.Json;
using DalveDex.Core;
using DalveDex.CAD;
using DalveDex.Survey;

namespace DalveDex.Layout.Templates;

/// <summary>Geometry helpers shared by the sheet-template composers and editor.</summary>
public static class TemplateLayout
{
    /// <summary>The bounding box of an entity's points, in paper millimetres; Text entities hang from their insertion point.</summary>
    public static PageRect? Box(TemplateEntity e, double paperWidth, double paperHeight)
    {
        ArgumentNullException.ThrowIfNull(e);
        // An entity with no points has no box, so callers such as ConvertTo pass it through
        // unchanged.
        if (e.Points.Count == 0) return null;
        if (e.Kind == TemplateEntityKind.Text)
        {
            // Text size is estimated, not measured: glyphs are taken as 0.6 of the height wide,
            // and the height is at least 0.5 mm. For example, "PLAN" at 3 mm gives a width of 4 ×
            // 3 × 0.6 = 7.2 mm, and empty text still counts as one glyph.
            var h = Math.Max(0.5, e.TextHeightMillimetres);
            var width = Math.Max(1, e.Text.Length) * h * 0.6;
            var x = e.Points[0][0] * paperWidth;
            var y = e.Points[0][1] * paperHeight;
            // Alignment decides which way the width extends from the insertion point. The box
            // starts one height above the point and is 1.2 heights tall, so it reaches 0.2 heights
            // below the point.
            return new PageRect(e.Alignment == "Centre" ? x - width / 2 : e.Alignment == "Right" ? x - width : x, y - h, width, h * 1.2);
        }
        if (e.Kind is TemplateEntityKind.Arc or TemplateEntityKind.Circle)
        {
            // The radius is already in millimetres, so only the centre point is scaled; the box is
            // the square around the circle.
            var r = e.RadiusMillimetres;
            return new PageRect(e.Points[0][0] * paperWidth - r, e.Points[0][1] * paperHeight - r, 2d * r, 2d * r);
        }
        // Every other kind uses the extent of all its points, so a two-point rectangle or line
        // gives its own corners.
        var left = e.Points.Min(p => p[0]) * paperWidth;
        var right = e.Points.Max(p => p[0]) * paperWidth;
        var top = e.Points.Min(p => p[1]) * paperHeight;
        var bottom = e.Points.Max(p => p[1]) * paperHeight;
        return new PageRect(left, top, right - left, bottom - top);
    }

    /// <summary>The anchors an item resolves to: explicit ones, or inference from the item's place on the sheet.</summary>
    public static (HorizontalAnchor X, VerticalAnchor Y) Effective(
        PageRect box, HorizontalAnchor x, VerticalAnchor y, double paperWidth, double paperHeight)
    {
        // Auto is inferred in order: wider than 60% of the paper means Stretch; otherwise the
        // centre's third of the page decides. For example, on 420 mm paper a centre at x = 100 is
        // below 140 and gives Left.
        var ax = x != HorizontalAnchor.Auto ? x
            : box.Width > paperWidth * 0.6 ? HorizontalAnchor.Stretch
            : box.Centre.X < paperWidth / 3 ? HorizontalAnchor.Left
            : box.Centre.X > paperWidth * 2 / 3 ? HorizontalAnchor.Right : HorizontalAnchor.Centre;
        // The same rule on the vertical axis, with 60% of the height and the top, middle and
        // bottom thirds.
        var ay = y != VerticalAnchor.Auto ? y
            : box.Height > paperHeight * 0.6 ? VerticalAnchor.Stretch
            : box.Centre.Y < paperHeight / 3 ? VerticalAnchor.Top
            : box.Centre.Y > paperHeight * 2 / 3 ? VerticalAnchor.Bottom : VerticalAnchor.Middle;
        return (ax, ay);
    }

    /// <summary>Re-flow a template onto another paper, anchor by anchor: items under an anchor move with
    /// their anchored edge and keep their size; anchor "stretch" items grow with the margin they are
    /// anchored to; fixed regions follow the same rules, and the drawing region absorbs the rest.</summary>
    public static SheetTemplate ConvertTo(SheetTemplate template, string paperName, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Only the target size is validated; the template's own size is used as given for the
        // ratios below.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "The paper must have a size.");
        var (w0, h0) = (template.PaperWidthMillimetres, template.PaperHeightMillimetres);
        // dw and dh are the signed changes in millimetres that anchored edges move by; shrinking
        // gives negative values.
        var (dw, dh) = (width - w0, height - h0);
        // f is the uniform scale used for non-stretching geometry, set by the tighter axis. Going
        // from 420 × 297 to 297 × 210 gives min(0.707, 0.707) ≈ 0.707.
        var f = Math.Min(width / w0, height / h0);

        // A group (a region's contents) keeps the same relation to the region: the union of its boxes.
        var groupBox = new Dictionary<string, PageRect>();
        // Each group's union box is measured on the old paper. Members are then anchored and
        // pivoted as one block, so they keep their relative layout.
        foreach (var group in template.Entities.Where(e => !string.IsNullOrEmpty(e.Group)).GroupBy(e => e.Group!))
        {
            var boxes = group.Select(e => Box(e, w0, h0)).OfType<PageRect>().ToList();
            if (boxes.Count > 0)
                groupBox[group.Key] = new PageRect(
                    boxes.Min(b => b.X), boxes.Min(b => b.Y),
                    boxes.Max(b => b.Right) - boxes.Min(b => b.X), boxes.Max(b => b.Bottom) - boxes.Min(b => b.Y));
        }

        var entities = new List<TemplateEntity>();
        foreach (var entity in template.Entities)
        {
            // Entities without a box are copied as they are, so the output list stays
            // index-aligned with template.Entities; the obstacle pass below relies on that.
            if (Box(entity, w0, h0) is not { } box) { entities.Add(entity); continue; }
            // Grouped entities take their anchors and pivot from the group's box; ungrouped ones
            // use their own.
            var scope = entity.Group is { } g && groupBox.TryGetValue(g, out var region) ? region : box;
            var (x, y) = Effective(scope, entity.AnchorX, entity.AnchorY, w0, h0);
            // An entity counts as growing if either axis stretches.
            var grows = x == HorizontalAnchor.Stretch || y == VerticalAnchor.Stretch;
            var inScalingList = entity.Kind is TemplateEntityKind.Line or TemplateEntityKind.Rectangle or TemplateEntityKind.Arc
                or TemplateEntityKind.Logo or TemplateEntityKind.NorthArrow or TemplateEntityKind.ScaleBar;

            // The pivot is the scope edge the item is tied to: its right or left edge, or its
            // centre for Centre, Middle and Stretch.
            double px = x switch { HorizontalAnchor.Right => scope.Right, HorizontalAnchor.Centre or HorizontalAnchor.Stretch => scope.Centre.X, _ => scope.X };
            double py = y switch { VerticalAnchor.Bottom => scope.Bottom, VerticalAnchor.Middle or VerticalAnchor.Stretch => scope.Centre.Y, _ => scope.Y };
            // At moves a coordinate by the page change c according to the anchor. Under Stretch, a
            // coordinate in the left half of the old page stays put and one in the right half
            // moves the full change. For example, a border from 10 to 410 on 420 mm paper going to
            // 297 mm stays at 10 and moves to 287, so both margins are kept.
            double At(double v, HorizontalAnchor a, double c, double origin) => a switch
            {
                HorizontalAnchor.Right => v + c,
                HorizontalAnchor.Centre => v + c / 2,
                HorizontalAnchor.Stretch => v < origin / 2 ? v : v + c,
                _ => v,
            };
            double AtY(double v, VerticalAnchor a, double c, double origin) => a switch
            {
                VerticalAnchor.Bottom => v + c,
                VerticalAnchor.Middle => v + c / 2,
                VerticalAnchor.Stretch => v < origin / 2 ? v : v + c,
                _ => v,
            };
            // Anchored edges move; stretch items grow by the page change; everything else scales about
            // its anchored edge, so it keeps its clearance from that edge.
            var nx = x == HorizontalAnchor.Stretch ? At(px, HorizontalAnchor.Centre, dw, w0) : At(px, x, dw, w0);
            // On a stretching axis the pivot moves as if centred, by half the change, which is the
            // position non-growing kinds on that axis are scaled around.
            var ny = y == VerticalAnchor.Stretch ? AtY(py, VerticalAnchor.Middle, dh, h0) : AtY(py, y, dh, h0);
            // Fx and Fy scale a millimetre coordinate about the old pivot by f, then place it at
            // the moved pivot; results are divided by the new paper size to get fractions again.
            double Fx(double v) => nx + (v - px) * f;
            double Fy(double v) => ny + (v - py) * f;
            // Grown lines and rectangles, and grown items whose kind is not in the scaling list,
            // follow the growing edges. Their text height and radius are kept.
            if (grows && (!inScalingList || entity.Kind is TemplateEntityKind.Line or TemplateEntityKind.Rectangle))
                // The box follows the growing edge; the geometry keeps its size.
                entities.Add(entity with
                {
                    Points = new List<double[]>(entity.Points.Select(p => new[]
                    {
                        ((x == HorizontalAnchor.Stretch ? At(p[0] * w0, x, dw, w0) : Fx(p[0] * w0)) / width),
                        ((y == VerticalAnchor.Stretch ? AtY(p[1] * h0, y, dh, h0) : Fy(p[1] * h0)) / height),
                    })),
                });
            else
                entities.Add(entity with
                {
                    Points = new List<double[]>(entity.Points.Select(p => new[] { Fx(p[0] * w0) / width, Fy(p[1] * h0) / height })),
                    TextHeightMillimetres = entity.TextHeightMillimetres * f,
                    RadiusMillimetres = entity.RadiusMillimetres * f,
                });
        }

        // Each region is kept with its old and new millimetre rectangles, so the drawing-area pass
        // can compare positions before and after.
        var laid = new List<(TemplateRegion Region, PageRect Old, PageRect New)>();
        foreach (var region in template.Regions)
        {
            var old = new PageRect(region.X * w0, region.Y * h0, region.Width * w0, region.Height * h0);
            // The drawing area always stretches on both axes. Other regions map their corner
            // anchor, and Custom or unmapped anchors fall back to inference from their position.
            var (x, y) = region.Kind == TemplateRegionKind.DrawingArea ? (HorizontalAnchor.Stretch, VerticalAnchor.Stretch)
                : Effective(old, FromRegionX(region.Anchor), FromRegionY(region.Anchor), w0, h0);
            // Stretch keeps the left edge and moves the right edge by dw. Right keeps the right
            // edge's offset from the paper edge and scales the width by f; Centre moves the centre
            // by half of dw; Left keeps the left edge and scales the width.
            var (left, right) = x switch
            {
                HorizontalAnchor.Stretch => (old.X, old.Right + dw),
                HorizontalAnchor.Right => (old.Right + dw - old.Width * f, old.Right + dw),
                HorizontalAnchor.Centre => (old.Centre.X + dw / 2 - old.Width * f / 2, old.Centre.X + dw / 2 + old.Width * f / 2),
                _ => (old.X, old.X + old.Width * f),
            };
            // The vertical edges follow the same rules with dh. For example, the built-in title
            // band on 297 mm paper sits near the bottom, so it resolves to Bottom and keeps its
            // bottom margin.
            var (top, bottom) = y switch
            {
                VerticalAnchor.Stretch => (old.Y, old.Bottom + dh),
                VerticalAnchor.Bottom => (old.Bottom + dh - old.Height * f, old.Bottom + dh),
                VerticalAnchor.Middle => (old.Centre.Y + dh / 2 - old.Height * f / 2, old.Centre.Y + dh / 2 + old.Height * f / 2),
                _ => (old.Y, old.Y + old.Height * f),
            };
            // Widths and heights are at least 1 mm, so a large shrink cannot produce an empty or
            // inverted region.
            laid.Add((region, old, new PageRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top))));
        }

        // The drawing region starts out covering the parent's whole drawing area; re-cut it to whatever
        // is left next to the other items on the new paper.
        var obstacles = template.Entities
            .Select((e, i) => (A: Box(template.Entities[i], w0, h0), B: Box(entities[i], width, height), e))
            .Where(x => x.A is not null && x.B is not null && (x.e.AnchorX != HorizontalAnchor.Stretch || x.e.AnchorY != VerticalAnchor.Stretch))
            .Select(x => (Old: x.A!.Value, New: x.B!.Value))
            .ToList();
        // Besides entities that do not stretch on both axes (so the full-page border is left out),
        // every non-drawing region also counts as an obstacle.
        obstacles.AddRange(laid.Where(p => p.Region.Kind != TemplateRegionKind.DrawingArea).Select(p => (p.Old, p.New)));
        var regions = new List<TemplateRegion>();
        foreach (var (r, o, n) in laid)
        {
            // Regions other than the drawing area only need converting back to fractions of the
            // new paper.
            if (r.Kind != TemplateRegionKind.DrawingArea) { regions.Add(r with { X = n.X / width, Y = n.Y / height, Width = n.Width / width, Height = n.Height / height }); continue; }
            var (left, top, right, bottom) = (n.X, n.Y, n.Right, n.Bottom);
            foreach (var (oldBox, newBox) in obstacles)
            {
                // Overlap is tested on the old layout: sideways means the obstacle shares some
                // horizontal span with the old drawing area, and stacked means it shares some
                // vertical span.
                var sideways = oldBox.X < o.Right && oldBox.Right > o.X;
                var stacked = oldBox.Y < o.Bottom && oldBox.Bottom > o.Y;
                // An obstacle wholly on one side of the old area pulls that edge in so that it
                // clears the obstacle's new box by the old gap. Only the first matching side
                // applies, and an obstacle diagonal to the area is ignored.
                if (sideways && oldBox.Bottom <= o.Y) top = Math.Max(top, newBox.Bottom + (o.Y - oldBox.Bottom));
                else if (sideways && oldBox.Y >= o.Bottom) bottom = Math.Min(bottom, newBox.Y - (oldBox.Y - o.Bottom));
                else if (stacked && oldBox.Right <= o.X) left = Math.Max(left, newBox.Right + (o.X - oldBox.Right));
                else if (stacked && oldBox.X >= o.Right) right = Math.Min(right, newBox.X - (oldBox.X - o.Right));
            }
            // The trimmed edges are turned back into fractions, with the same 1 mm minimum size as
            // other regions.
            regions.Add(r with { X = left / width, Y = top / height, Width = Math.Max(1, right - left) / width, Height = Math.Max(1, bottom - top) / height });
        }

        // Orientation is recomputed from the new size; a square sheet is recorded as Portrait.
        return template with
        {
            PaperName = paperName,
            PaperWidthMillimetres = width,
            PaperHeightMillimetres = height,
            SupportedOrientations = new List<PageOrientation> { width > height ? PageOrientation.Landscape : PageOrientation.Portrait },
            Entities = entities,
            Regions = regions,
        };
    }

    /// <summary>
    /// Left and right corners give Left or Right, centre anchors give Centre, and anything else
    /// gives Auto so Effective infers it.
    /// </summary>
    static HorizontalAnchor FromRegionX(TemplateAnchor a) => a switch
    {
        TemplateAnchor.TopLeft or TemplateAnchor.BottomLeft => HorizontalAnchor.Left,
        TemplateAnchor.TopRight or TemplateAnchor.BottomRight => HorizontalAnchor.Right,
        TemplateAnchor.TopCenter or TemplateAnchor.Center or TemplateAnchor.BottomCenter => HorizontalAnchor.Centre,
        _ => HorizontalAnchor.Auto,
    };

    /// <summary>
    /// Top and bottom rows map to Top or Bottom, Center gives Middle, and anything else gives Auto.
    /// </summary>
    static VerticalAnchor FromRegionY(TemplateAnchor a) => a switch
    {
        TemplateAnchor.TopLeft or TemplateAnchor.TopCenter or TemplateAnchor.TopRight => VerticalAnchor.Top,
        TemplateAnchor.BottomLeft or TemplateAnchor.BottomCenter or TemplateAnchor.BottomRight => VerticalAnchor.Bottom,
        TemplateAnchor.Center => VerticalAnchor.Middle,
        _ => VerticalAnchor.Auto,
    };

    /// <summary>
    /// Gives exactly the FromBuiltIn result.
    /// </summary>
    public static SheetTemplate NigerianDefault(string name, PaperSize paper, bool landscape)
        => FromBuiltIn(name, paper, landscape);

    /// <summary>Generate the built-in Nigerian layout on any paper: the sheet border stretches with the
    /// page, the header stays under the border's centre, and the title block sits along the bottom edge.
    /// The heading is anchored at top-centre and the block at the bottom, so resizing the template
    /// re-flows them onto the new sheet instead of stretching them across it.</summary>
    public static SheetTemplate FromBuiltIn(string name, PaperSize paper, bool landscape)
        => Compose(name, paper, landscape, titleBlock: true);

    /// <summary>An empty sheet with only a drawing area.</summary>
    public static SheetTemplate Blank(string name, PaperSize paper, bool landscape)
        => Compose(name, paper, landscape, titleBlock: false);

    /// <summary>The labelled fields of a built-in block line, with fields that have no value dropped.</summary>
    public static string BuiltInField(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Tokens of the form {?Letters} are deleted outright, so they leave no text behind.
        var result = System.Text.RegularExpressions.Regex.Replace(line, @"\{\?[A-Za-z]+\}", string.Empty);
        // Mixed-case field names are renamed to the upper-case tokens used elsewhere in the
        // layout; matching is ordinal and so case-sensitive. For example, "{Owner}" becomes
        // "{OWNER}" and "{LocalGovernment}" becomes "{LGA}".
        foreach (var (from, to) in new[] { ("{Owner}", "{OWNER}"), ("{Street}", "{STREET}"), ("{Location}", "{LOCATION}"), ("{LocalGovernment}", "{LGA}"), ("{State}", "{STATE}"), ("{Scale}", "{SCALE}"), ("{Origin}", "{ORIGIN}"), ("{Area}", "{AREA}"), ("{PlanNumber}", "{PLAN_NUMBER}") })
            result = result.Replace(from, to, StringComparison.Ordinal);
        return result;
    }

    static SheetTemplate Compose(string name, PaperSize paper, bool landscape, bool titleBlock)
    {
        ArgumentNullException.ThrowIfNull(paper);
        // Landscape puts the paper's long side across, and portrait puts it down.
        var (w, h) = landscape ? (paper.LongSideMillimetres, paper.ShortSideMillimetres)
            : (paper.ShortSideMillimetres, paper.LongSideMillimetres);
        var entities = new List<TemplateEntity>();
        var nextId = 0;

        // Stretch anchors tie the border to every paper edge, so resizing the template grows it.
        const double border = 0.5;
        // The title block is a fixed 54 mm band. strip is its top edge, just above the 10 mm
        // bottom margin; on 297 mm paper that is 297 − 10 − 54 = 233.
        const double blockH = 54.0;
        var strip = h - 10.0 - blockH;
        entities.Add(Entity(TemplateEntityKind.Rectangle, 10, 10, w - 10, h - 10, border,
            ax: HorizontalAnchor.Stretch, ay: VerticalAnchor.Stretch));
        var plan = SurveyPlanTemplate.NigerianChartingPlan;
        // The blank layout returns here, before the logo, heading or title block are added, with
        // one drawing area over the whole sheet.
        if (!titleBlock)
            return new SheetTemplate
            {
                Name = name,
                MaskFixedRegions = true,
                PaperName = paper.Name,
                PaperWidthMillimetres = w,
                PaperHeightMillimetres = h,
                SupportedOrientations = new List<PageOrientation> { landscape ? PageOrientation.Landscape : PageOrientation.Portrait },
                DrawHeading = false,
                UsePlanInk = true,
                Entities = Array.Empty<TemplateEntity>(),
                Regions = new List<TemplateRegion> { new() { Kind = TemplateRegionKind.DrawingArea, Name = "Drawing area", X = 0, Y = 0, Width = 1, Height = 1 } },
            };

        // The logo is a 28 mm square inside the top-left corner of the border and stays tied to
        // that corner.
        entities.Add(Entity(TemplateEntityKind.Logo, 14, 14, 42, 42, 0.25, ax: HorizontalAnchor.Left, ay: VerticalAnchor.Top));

        var fs = plan.HeadingHeightMillimetres;
        const double spacing = 1.9;
        // Heading lines are spaced at 1.9 times the heading text height; for example, a 4 mm
        // height gives a 7.6 mm step.
        var step = fs * spacing;
        // The space reserved above the heading is the plan's north-arrow height, capped at 8% of
        // the inner sheet height.
        var sampleH = Math.Min(plan.NorthArrowHeightMillimetres, (h - 20) * 0.08);
        var halfTotal = sampleH + step * 0.6;
        var cx = w / 2;
        // y is the running top of the next heading line; each text sits 0.72 of a step below it.
        var y = 13 + halfTotal;
        var lineIndex = 0;
        foreach (var raw in plan.HeaderLines)
        {
            var text = BuiltInField(raw);
            // Only a line that is exactly the owner token, apart from spaces, is bold, and it is
            // set 1.2 times larger.
            var bold = raw.Contains("{Owner}", StringComparison.Ordinal) && raw.Trim() == "{Owner}";
            var entity = Text(cx, y + step * 0.72, text, fs * (bold ? 1.2 : 1), "Centre", bold, "heading", HorizontalAnchor.Centre, VerticalAnchor.Top);
            // The Text helper has already used a number from nextId for its own id; that id is
            // replaced with a running heading index. The index continues through the footer lines,
            // so the ids do not repeat.
            entity.Id = $"heading.{lineIndex++}";
            entity.Underline = plan.UnderlineHeader;
            entities.Add(entity);
            y += step;
        }
        var barH = step * 1.9;
        // The scale bar is 60% of the inner width, but never more than 95 mm, and is centred under
        // the heading.
        var barW = Math.Min((w - 20) * 0.6, 95);
        entities.Add(Entity(TemplateEntityKind.ScaleBar, cx - barW / 2, y, cx + barW / 2, y + barH, 0.25,
            group: "heading", ax: HorizontalAnchor.Centre, ay: VerticalAnchor.Top) with { Id = "heading.scalebar" });
        y += barH;
        // Footer lines continue below the scale bar at the same step, in regular weight.
        foreach (var raw in plan.HeaderFooterLines)
        {
            var entity = Text(cx, y + step * 0.72, BuiltInField(raw), fs, "Centre", false, "heading", HorizontalAnchor.Centre, VerticalAnchor.Top) with { };
            entity.Id = $"heading.{lineIndex++}";
            entity.Underline = plan.UnderlineHeader;
            entities.Add(entity);
            y += step;
        }
        var divider = strip;
        // The vertical divider splits the title block at 56% of the inner width. On 420 mm paper
        // that is at 10 + 400 × 0.56 = 234 mm, with the firm block on the left.
        var firmX = 10 + (w - 20) * 0.56;
        // Both title-block rules stretch across the sheet and stay tied to the bottom edge.
        entities.Add(Line(10, divider, w - 10, divider, 0.5, "titleblock", HorizontalAnchor.Stretch, VerticalAnchor.Bottom));
        entities.Add(Line(firmX, divider, firmX, h - 10, 0.35, "titleblock", HorizontalAnchor.Stretch, VerticalAnchor.Bottom));

        // the firm block: identity fields from the firm's top edge, signature block within its own half
        double ty = divider + 7;
        const double lx = 14.0;
        foreach (var (line, tH, bold) in new[]
        {
            ("{FIRM}", 4.0, true),
            ("FIRM REG. NO.: {FIRM_REGISTRATION}", 2.8, false),
            ("PLAN NO.: {PLAN_NUMBER}", 3.6, true),
            ("PROJECT NO.: {PROJECT_NUMBER}", 2.8, false),
            ("DATE: {DATE}", 2.8, false),
            ("DRAWN BY: {DRAWN_BY}", 2.8, false),
            ("SURVEYED BY: {SURVEYED_BY}", 2.8, false),
        })
        {
            // Each id is taken from the text before the first colon, without braces or spaces and
            // in lower case. So "{FIRM}" gives "firm.firm" and "PLAN NO.: {PLAN_NUMBER}" gives
            // "firm.plan no.". The seven rows end 46.6 mm below the divider, inside the 54 mm
            // band.
            entities.Add(Text(lx, ty, line, tH, "Left", bold, "titleblock", HorizontalAnchor.Left, VerticalAnchor.Bottom) with { Id = $"firm.{line.Split(':')[0].Trim('{', '}', ' ').ToLowerInvariant()}" });
            ty += 6.6;
        }

        // The surveyor column is centred between the divider and the right border and is anchored
        // right, so it follows the right edge.
        var surveyorX = (firmX + w - 10) / 2;
        var surveyorY = divider + 7;
        entities.Add(Text(surveyorX, surveyorY, "SURVEYOR", 3.2, "Centre", true, "titleblock", HorizontalAnchor.Right, VerticalAnchor.Bottom));
        // The signature rule runs from 10 mm right of the divider to 10 mm inside the border.
        entities.Add(Line(firmX + 10, surveyorY + 14, w - 10 - 10, surveyorY + 14, 0.3, "titleblock", HorizontalAnchor.Right, VerticalAnchor.Bottom));
        entities.Add(Text(surveyorX, surveyorY + 18, "SIGNATURE", 2.4, "Centre", false, "titleblock", HorizontalAnchor.Right, VerticalAnchor.Bottom));
        entities.Add(Text(surveyorX, surveyorY + 25, "{SURVEYOR}", 3.6, "Centre", true, "titleblock", HorizontalAnchor.Right, VerticalAnchor.Bottom));
        entities.Add(Text(surveyorX, surveyorY + 31, "REG. NO.: {REGISTRATION}", 2.8, "Centre", false, "titleblock", HorizontalAnchor.Right, VerticalAnchor.Bottom));
        entities.Add(Text(surveyorX, surveyorY + 37, "{FIRM}", 2.8, "Centre", false, "titleblock", HorizontalAnchor.Right, VerticalAnchor.Bottom));
        entities.Add(Text(surveyorX, surveyorY + 43, "DATE: {DATE}", 2.8, "Centre", false, "titleblock", HorizontalAnchor.Right, VerticalAnchor.Bottom));

        return new SheetTemplate
        {
            Name = name,
            MaskFixedRegions = true,
            PaperName = paper.Name,
            PaperWidthMillimetres = w,
            PaperHeightMillimetres = h,
            SupportedOrientations = new List<PageOrientation> { landscape ? PageOrientation.Landscape : PageOrientation.Portrait },
            DrawHeading = false,
            UsePlanInk = true,
            Entities = entities,
            Regions = new List<TemplateRegion>
            {
                new() { Kind = TemplateRegionKind.DrawingArea, Name = "Drawing area", X = 0, Y = 0, Width = 1, Height = 1 },
                new() { Kind = TemplateRegionKind.TitleBlock, Name = "Title band", X = 10.0 / w, Y = strip / h, Width = (w - 20.0) / w, Height = blockH / h, Anchor = TemplateAnchor.Custom },
            },
        };

        // Point converts millimetres to fractions of this paper, the form stored in every entity.
        double[] Point(double x, double y) => new[] { x / w, y / h };
        // The local builders all take their ids from the shared nextId counter, so ids are unique
        // within one composed sheet.
        TemplateEntity Text(double x, double y, string text, double height, string align = "Centre", bool bold = false,
            string? group = null, HorizontalAnchor ax = HorizontalAnchor.Auto, VerticalAnchor ay = VerticalAnchor.Auto) => new()
        {
            Id = $"t{nextId++}",
            Kind = TemplateEntityKind.Text,
            Points = new List<double[]> { Point(x, y) },
            Text = text,
            TextHeightMillimetres = height,
            Alignment = align,
            Bold = bold,
            Group = group,
            AnchorX = ax,
            AnchorY = ay,
            Layer = "TEMPLATE",
        };
        TemplateEntity Line(double x0, double y0, double x1, double y1, double weight, string? group = null,
            HorizontalAnchor ax = HorizontalAnchor.Auto, VerticalAnchor ay = VerticalAnchor.Auto) => new()
        {
            Id = $"l{nextId++}",
            Kind = TemplateEntityKind.Line,
            Points = new List<double[]> { Point(x0, y0), Point(x1, y1) },
            LineWeightMillimetres = weight,
            Group = group,
            AnchorX = ax,
            AnchorY = ay,
            Layer = "TEMPLATE",
        };
        // Entity ids start with the lower-case kind name, so the border is "rectangle0" and the
        // logo "logo1".
        TemplateEntity Entity(TemplateEntityKind kind, double x0, double y0, double x1, double y1, double weight, string? group = null,
            HorizontalAnchor ax = HorizontalAnchor.Auto, VerticalAnchor ay = VerticalAnchor.Auto) => new()
        {
            Id = $"{kind.ToString().ToLowerInvariant()}{nextId++}",
            Kind = kind,
            Points = new List<double[]> { Point(x0, y0), Point(x1, y1) },
            LineWeightMillimetres = weight,
            Group = group,
            AnchorX = ax,
            AnchorY = ay,
            Layer = "TEMPLATE",
        };
    }
}
