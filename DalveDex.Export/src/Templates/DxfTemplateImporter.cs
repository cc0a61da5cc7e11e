using DalveDex.Layout;
using DalveDex.Layout.Templates;
using netDxf;
using netDxf.Entities;
using netDxf.Units;
using System.IO;
using System.Security.Cryptography;

namespace DalveDex.Export.Templates;

/// <summary>Imports an AutoCAD drawing as a title sheet.</summary>
/// <remarks>This is a convenience. A sheet's furniture is best drawn in the editor, where its
/// colours, lines and texts stay editable. What this reads is the geometry of the paper itself:
/// its outline, its lines, the texts on it, and where the drawing area among them is. Model space
/// is read first. When model space has nothing on it, the paper space layouts are read instead.
/// The drawing's units (millimetres, centimetres, metres, inches, feet) give the size of the sheet.
/// The drawing becomes a sheet of the standard paper that matches it, scaled to that paper if need be.</remarks>
public static class DxfTemplateImporter
{
    /// <summary>The largest size, in millimetres, a drawing may be and still be read as a sheet.</summary>
    /// <remarks>A sheet is paper. A survey drawing, which the same geometry also is, is laid out at its
    /// ground coordinates and is metres, hundreds of metres or kilometres across. Reading it as a sheet
    /// would put every kilometre onto the paper.</remarks>
    public const double MaximumSheetMillimetres = 2000;

    /// <summary>Reads a drawing file as a template.</summary>
    /// <param name="path">A DXF file.</param>
    /// <param name="name">The template's name; the file's name when none is given.</param>
    public static TemplateImportResult Import(string path, string? name = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        DxfDocument drawing;
        try
        {
            drawing = DxfDocument.Load(path);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or FormatException
            or ArgumentException or NotSupportedException or IndexOutOfRangeException or NullReferenceException)
        {
            // netDxf throws on a file it cannot make sense of; to whoever opened the file that is
            // a format problem.
            throw new FormatException($"{Path.GetFileName(path)} could not be read as a DXF: {ex.Message}", ex);
        }
        if (drawing == null)
        {
            throw new FormatException($"{Path.GetFileName(path)} is not a DXF this version can read "
                + "(AutoCAD 2000 or later DXF is needed; save it again from your CAD program as a newer DXF).");
        }

        var notes = new List<string>();
        var found = Collect(drawing, notes);
        // Model space is read first. Paper space is only read when model space gave nothing, and
        // the first layout with anything on it wins.
        if (found.Count == 0)
        {
            // Model space is empty, so the paper space layouts are tried in turn.
            foreach (var layout in drawing.Layouts.Where(l => l.IsPaperSpace))
            {
                // Switching the active layout changes what Entities.All returns in Collect. Notes
                // about skipped entities can therefore be added once for every layout tried.
                drawing.Entities.ActiveLayout = layout.Name;
                found = Collect(drawing, notes);
                if (found.Count > 0)
                {
                    notes.Add($"Model space is empty; the template was read from the paper space layout \"{layout.Name}\".");
                    break;
                }
            }
        }
        if (found.Count == 0)
        {
            throw new FormatException($"{Path.GetFileName(path)} has no lines, polylines, circles, arcs or text to make a template from.");
        }

        var (toMillimetres, sourceUnits) = UnitFactor(drawing.DrawingVariables.InsUnits);

        // The drawing's own extent, in its own units; the sheet follows from it, and only then is
        // everything scaled onto it.
        var points = found.SelectMany(p => p.Kind is TemplateEntityKind.Circle or TemplateEntityKind.Arc
            ? new List<Vector2>
            {
                new(p.Points[0].X - p.Radius, p.Points[0].Y - p.Radius),
                new(p.Points[0].X + p.Radius, p.Points[0].Y + p.Radius),
            }
            : (IEnumerable<Vector2>)p.Points).ToList();
        var minX = points.Min(v => v.X);
        var maxX = points.Max(v => v.X);
        var minY = points.Min(v => v.Y);
        var maxY = points.Max(v => v.Y);

        // A closed rectangle about as large as the whole drawing is the sheet's edge, so the sheet
        // takes its size when there is one.
        var sheetEdge = found.Where(p => p.Kind == TemplateEntityKind.Polyline && p.Closed
                                       && p.Points.Count is 4 or 5
                                       && Width(p) * Height(p) >= 0.9 * (maxX - minX) * (maxY - minY))
                             .OrderByDescending(p => Width(p) * Height(p))
                             .FirstOrDefault();
        if (sheetEdge != null)
        {
            // When a sheet edge is found, its corners replace the drawing's extent. Anything drawn
            // outside the edge then lies outside 0 to 1 on the sheet.
            minX = sheetEdge.Points.Min(v => v.X);
            maxX = sheetEdge.Points.Max(v => v.X);
            minY = sheetEdge.Points.Min(v => v.Y);
            maxY = sheetEdge.Points.Max(v => v.Y);
        }

        var width = (maxX - minX) * toMillimetres;
        var height = (maxY - minY) * toMillimetres;
        // An extent of zero, such as a single text or points all on one line, would make the
        // divisions by (maxX − minX) and (maxY − minY) below divide by zero.
        if (width <= 0 || height <= 0)
        {
            throw new FormatException($"{Path.GetFileName(path)} has no extent to make a sheet from.");
        }

        var (paperName, paperWidth, paperHeight) = MatchPaper(width, height, notes, sourceUnits);

        // Only a drawing that matched no standard paper is rejected for size. A very large drawing
        // whose proportions match a standard paper is scaled down to that paper instead.
        if (paperName == "Custom" && Math.Max(width, height) > MaximumSheetMillimetres)
        {
            throw new FormatException($"{Path.GetFileName(path)} is "
                + $"{width / 1000:N1} × {height / 1000:N1} m ({sourceUnits}), far larger than any sheet: it looks "
                + "like a survey drawing at ground coordinates, not a plan template. Draw the template at paper size "
                + "(in millimetres, or in paper space) and import that.");
        }

        // Width alone sets the scale. This works because a standard paper is only chosen when the
        // proportions agree within 1.5%, so the height lands within that margin of the paper's
        // height. For example, a drawing 210 × 148.5 mm matched to a 297 × 210 mm paper gives 297
        // / 210 ≈ 1.4142 for both sides. For a custom paper the width equals the drawing's own, so
        // the scale is 1.
        var scale = paperWidth / width;
        if (Math.Abs(scale - 1) > 1e-6)
        {
            notes.Add($"The drawing is {width:0.#} × {height:0.#} mm; it was scaled by {scale:0.####} to "
                + $"{paperName} ({paperWidth:0.#} × {paperHeight:0.#} mm), keeping its proportions.");
        }

        var entities = new List<TemplateEntity>();
        foreach (var p in found)
        {
            entities.Add(new TemplateEntity
            {
                Kind = p.Kind,
                Points = [.. p.Points.Select(v => new[] { (v.X - minX) / (maxX - minX),
                                                          (maxY - v.Y) / (maxY - minY) })],
                Closed = p.Closed,
                RadiusMillimetres = p.Radius * toMillimetres * scale,
                StartAngle = p.Start,
                EndAngle = p.End,
                Text = p.Text,
                TextHeightMillimetres = p.Height * toMillimetres * scale,
                Rotation = p.Rotation,
                Alignment = p.Alignment,
                Colour = p.Colour,
                LineWeightMillimetres = p.Weight,
                Layer = p.Layer,
            });
        }

        // The drawing area: the largest other closed rectangle, if it covers at least 30% of the
        // sheet. Suggested, not decided; the editor is where it is checked and where the rest of
        // the furniture is marked.
        var area = found.Where(p => p.Kind == TemplateEntityKind.Polyline && p.Closed && p.Points.Count is 4 or 5)
                        .OrderByDescending(p => Width(p) * Height(p)).FirstOrDefault(p => p != sheetEdge
                                                    && Width(p) * Height(p) >= 0.3 * (maxX - minX) * (maxY - minY));
        TemplateRegion region;
        if (area != null)
        {
            region = Region(area, minX, maxX, minY, maxY);
        }
        else
        {
            // With no inner border, the area is a 7% margin on every side, leaving 86% of the
            // sheet.
            region = new TemplateRegion { Kind = TemplateRegionKind.DrawingArea, Name = "Drawing area",
                                          X = 0.07, Y = 0.07, Width = 0.86, Height = 0.86 };
        }
        notes.Add("A drawing area was suggested. Check it, and mark the title block, signature and other "
                + "fixed areas, in the template editor.");

        var fileName = Path.GetFileName(path);
        var template = new SheetTemplate
        {
            Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name.Trim(),
            SourceFile = fileName,
            SourceSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))),
            SourceUnits = sourceUnits,
            PaperName = paperName,
            PaperWidthMillimetres = paperWidth,
            PaperHeightMillimetres = paperHeight,
            Entities = entities,
            Regions = [region],
            SupportedOrientations = [paperWidth > paperHeight ? PageOrientation.Landscape : PageOrientation.Portrait],
        };

        // What the reader could not be sure about, said now rather than discovered at print time.
        var uncertain = new List<string>();
        if (area == null)
        {
            uncertain.Add("No inner border was found, so the drawing area is only a margin: draw it where the survey should go.");
        }
        if (paperName == "Custom")
        {
            uncertain.Add("The sheet matches no standard paper size: check the paper and its size.");
        }
        else if (Math.Abs(scale - 1) > 0.03)
        {
            uncertain.Add($"The drawing was not at paper size; it was taken as {paperName} (scaled by {scale:0.####}). "
                        + "If that is not the sheet it was drawn for, choose the paper in the editor.");
        }
        // The unit name is matched by its start, as set by UnitFactor for every unit it does not
        // know.
        if (sourceUnits.StartsWith("Unitless", StringComparison.Ordinal))
        {
            uncertain.Add("The drawing does not state its units; they were read as millimetres.");
        }

        return new TemplateImportResult(template, notes) { Uncertain = uncertain };
    }

    /// <summary>The standard paper a drawing of the given size is most likely meant to be.</summary>
    /// <remarks>The drawing's own orientation decides the shape: a drawing wider than it is tall
    /// is a landscape sheet, any other a portrait one. A standard paper whose sides are both within
    /// 3% of the drawing's is taken first. Failing that, of the papers whose proportions match the
    /// drawing's, the one whose width is nearest is taken, so the drawing is scaled to it. When no
    /// standard paper's proportions match at all, the drawing stands as its own paper.</remarks>
    public static (string Name, double Width, double Height) MatchPaper(double width, double height)
    {
        // This overload throws its notes away, and its size is taken to be in millimetres already.
        return MatchPaper(width, height, new List<string>(), "Millimetres");
    }

    private static (string Name, double Width, double Height) MatchPaper(double w, double h,
                                                                         List<string> notes, string units)
    {
        var landscape = w > h;
        foreach (var paper in PaperSize.Offered)
        {
            var (sw, sh) = landscape ? (paper.LongSideMillimetres, paper.ShortSideMillimetres)
                                     : (paper.ShortSideMillimetres, paper.LongSideMillimetres);
            // Both sides must be within 3%. A drawing of 300 × 212 mm still counts as 297 × 210,
            // since 300 / 297 − 1 ≈ 1.0% and 212 / 210 − 1 ≈ 1.0%.
            if (Math.Abs(w / sw - 1) < 0.03 && Math.Abs(h / sh - 1) < 0.03)
            {
                notes.Add($"Paper: {paper.Name} {(landscape ? "landscape" : "portrait")} (drawing units: {units}).");
                return (paper.Name, sw, sh);
            }
        }
        // Papers are ranked by the absolute log of the width ratio. That way a paper twice the
        // drawing's width and one half of it are equally far, and the scaling never favours
        // enlarging over shrinking.
        if (PaperSize.Offered.Where(paper => Math.Abs(w / h / ((landscape ? paper.LongSideMillimetres : paper.ShortSideMillimetres)
            / (landscape ? paper.ShortSideMillimetres : paper.LongSideMillimetres)) - 1) < 0.015)
            .OrderBy(paper => Math.Abs(Math.Log(w / (landscape ? paper.LongSideMillimetres : paper.ShortSideMillimetres))))
            .FirstOrDefault() is { } best)
        {
            var (sw, sh) = landscape ? (best.LongSideMillimetres, best.ShortSideMillimetres)
                                     : (best.ShortSideMillimetres, best.LongSideMillimetres);
            notes.Add($"Paper: {best.Name} {(landscape ? "landscape" : "portrait")}, matched by proportion (drawing units: {units}).");
            return (best.Name, sw, sh);
        }
        notes.Add($"Paper: custom, {w:0.#} × {h:0.#} mm (no standard sheet matches; drawing units: {units}).");
        return ("Custom", w, h);
    }

    /// <summary>How many millimetres one unit of each DXF drawing unit is.</summary>
    /// <remarks>Millimetres = 1, Centimetres = 10, Metres = 1000, Inches = 25.4, Feet = 304.8
    /// (12 × 25.4). Any other unit, and "Unitless", is read as millimetres and said to be.</remarks>
    private static (double Millimetres, string Name) UnitFactor(DrawingUnits units) => units switch
    {
        DrawingUnits.Millimeters => (1, "Millimetres"),
        DrawingUnits.Centimeters => (10, "Centimetres"),
        DrawingUnits.Meters => (1000, "Metres"),
        DrawingUnits.Inches => (PageUnits.MillimetresPerInch, "Inches"),
        DrawingUnits.Feet => (304.8, "Feet"),
        _ => (1, "Unitless (read as millimetres)"),
    };

    private static double Width(Primitive p) => p.Points.Max(v => v.X) - p.Points.Min(v => v.X);
    private static double Height(Primitive p) => p.Points.Max(v => v.Y) - p.Points.Min(v => v.Y);

    private static TemplateRegion Region(Primitive p, double minX, double maxX, double minY, double maxY)
    {
        var x = (p.Points.Min(v => v.X) - minX) / (maxX - minX);
        var right = (p.Points.Max(v => v.X) - minX) / (maxX - minX);
        var top = (maxY - p.Points.Max(v => v.Y)) / (maxY - minY);
        var bottom = (maxY - p.Points.Min(v => v.Y)) / (maxY - minY);
        return new TemplateRegion
        {
            Kind = TemplateRegionKind.DrawingArea,
            Name = "Drawing area",
            X = x + 0.01,
            Y = top + 0.01,
            Width = Math.Max(0.05, right - x - 0.02),
            Height = Math.Max(0.05, bottom - top - 0.02),
        };
    }

    /// <summary>The sheet's outline, lines, circles, arcs and texts; anything else in the drawing
    /// (dimensions, hatches, images) is not drawn, and is counted in the notes.</summary>
    private static List<Primitive> Collect(DxfDocument drawing, List<string> notes)
    {
        var found = new List<Primitive>();
        var skipped = 0;
        foreach (var entity in drawing.Entities.All)
        {
            Add(entity, found, ref skipped, 0);
        }
        if (skipped > 0)
        {
            notes.Add($"{skipped} entities of other kinds (hatches, images, dimensions' fills and the like) were not imported.");
        }
        return found;
    }

    /// <summary>Adds an entity to what was found; a block is opened and its own entities taken,
    /// each with its own colour, weight and layer.</summary>
    /// <remarks>Inserting a block is how something repeated in a title sheet is usually drawn
    /// (the outer frame, a signature box), so an insert's parts must be read rather than overlooked.
    /// Nested blocks are followed at most eight deep; deeper ones are counted as skipped.</remarks>
    private static void Add(EntityObject entity, List<Primitive> found, ref int skipped, int depth)
    {
        // A weight left to the layer, the block or the default is not the drawing's own; it stays 0.
        var colour = Colour(entity);
        // netDxf lineweights are hundredths of a millimetre, so a value of 35 gives 0.35 mm.
        var weight = entity.Lineweight is Lineweight.ByLayer or Lineweight.ByBlock or Lineweight.Default
            ? 0 : (int)entity.Lineweight / 100.0;
        // An entity with no layer gets an empty layer name.
        var layer = entity.Layer?.Name ?? "";

        Primitive P(TemplateEntityKind kind, List<Vector2> points, bool closed = false)
            => new(kind, points, closed, 0, 0, 0, "", 0, 0, "Left", colour, weight, layer);

        switch (entity)
        {
            case Line line:
                found.Add(P(TemplateEntityKind.Line, [new(line.StartPoint.X, line.StartPoint.Y),
                                                      new(line.EndPoint.X, line.EndPoint.Y)]));
                break;
            case Polyline2D polyline:
                // Curved segments (bulges) are broken into 8 straight pieces each, so every part
                // of the outline is a straight run of points.
                found.Add(P(TemplateEntityKind.Polyline, polyline.PolygonalVertexes(8), polyline.IsClosed));
                break;
            case Polyline3D polyline:
                found.Add(P(TemplateEntityKind.Polyline,
                            [.. polyline.Vertexes.Select(v => new Vector2(v.X, v.Y))],
                            polyline.IsClosed));
                break;
            case Circle circle:
                found.Add(P(TemplateEntityKind.Circle, [new(circle.Center.X, circle.Center.Y)]) with
                {
                    Radius = circle.Radius,
                });
                break;
            case Arc arc:
                found.Add(P(TemplateEntityKind.Arc, [new(arc.Center.X, arc.Center.Y)]) with
                {
                    Radius = arc.Radius, Start = arc.StartAngle, End = arc.EndAngle,
                });
                break;
            case Ellipse ellipse:
                // An ellipse is taken as a run of its points, placed around its centre.
                found.Add(P(TemplateEntityKind.Polyline, [.. ellipse.PolygonalVertexes(48).Select(v => new Vector2(
                    v.X + ellipse.Center.X, v.Y + ellipse.Center.Y))],
                            ellipse.IsFullEllipse));
                break;
            case Solid solid:
                found.Add(P(TemplateEntityKind.Polyline,
                            [new(solid.FirstVertex.X, solid.FirstVertex.Y), new(solid.SecondVertex.X, solid.SecondVertex.Y),
                             new(solid.FourthVertex.X, solid.FourthVertex.Y), new(solid.ThirdVertex.X, solid.ThirdVertex.Y)],
                            true));
                break;
            case Text text:
                // Any alignment naming Center or Middle is centred, and any naming Right is
                // right-aligned. Every other alignment, including the fitted and aligned kinds, is
                // left-aligned.
                var alignment = text.Alignment.ToString();
                found.Add(P(TemplateEntityKind.Text, [new(text.Position.X, text.Position.Y)]) with
                {
                    Text = text.Value ?? "", Height = text.Height, Rotation = text.Rotation,
                    Alignment = alignment.Contains("Center", StringComparison.Ordinal)
                                || alignment.Contains("Middle", StringComparison.Ordinal)
                                ? "Centre" : alignment.Contains("Right", StringComparison.Ordinal) ? "Right" : "Left",
                });
                break;
            case MText text:
                // The value is read as plain text, one line per line break; a drawing's formatting
                // codes are set aside rather than printed as they are written.
                var lines = (text.PlainText() ?? "").Split('\n');
                // The rotation is in degrees. The sine and cosine step each line perpendicular to
                // the text direction, downward from the insertion point. At rotation 0 with height
                // 2.5, the lines sit at 3.5, 7.0, 10.5 below the position, with 1.4 times the
                // height as line spacing.
                var angle = text.Rotation * Math.PI / 180;
                for (var i = 0; i < lines.Length; i++)
                {
                    // Each line along the way the paragraph reads.
                    var step = (i + 1) * text.Height * 1.4;
                    found.Add(P(TemplateEntityKind.Text,
                                [new(text.Position.X + Math.Sin(angle) * step, text.Position.Y - Math.Cos(angle) * step)]) with
                    {
                        Text = lines[i].TrimEnd('\r'), Height = text.Height, Rotation = text.Rotation,
                    });
                }
                break;
            // At depth 8 or more this case does not apply, and the insert falls to the default
            // case and is counted as skipped. The depth limit also stops a block that inserts
            // itself from recursing without end.
            case Insert insert when depth < 8:
                foreach (var part in insert.Explode())
                {
                    Add(part, found, ref skipped, depth + 1);
                }
                break;
            default:
                skipped++;
                break;
        }
    }

    /// <summary>A colour a drawing gave an entity, read as a #RRGGBB the sheet can use.</summary>
    /// <remarks>A colour left to the layer is taken from the layer. Nothing is given when the colour
    /// is still left to the layer or to the block, or when it is AutoCAD colour index 7; the sheet's
    /// own palette is what such a line is printed in.</remarks>
    private static string? Colour(EntityObject entity)
    {
        var colour = entity.Color;
        if (colour.IsByLayer)
        {
            colour = entity.Layer?.Color ?? colour;
        }
        // A colour index is only read when no true colour is set. A layer colour that is itself
        // ByLayer still leaves the colour to the palette.
        if (colour.IsByLayer || colour.IsByBlock || (!colour.UseTrueColor && colour.Index == 7))
        {
            // Index 7 is white on a dark screen and black on paper, so it is left to the palette too.
            return null;
        }
        var rgb = colour.ToColor();
        return $"#{rgb.R:X2}{rgb.G:X2}{rgb.B:X2}";
    }

    /// <summary>What was read from an entity, in the drawing's own units.</summary>
    /// <remarks>A colour of null is left to the sheet's palette; a weight of 0 is the sheet's default.</remarks>
    private sealed record Primitive(TemplateEntityKind Kind, List<Vector2> Points, bool Closed,
                                    double Radius, double Start, double End,
                                    string Text, double Height, double Rotation, string Alignment,
                                    string? Colour, double Weight, string Layer);
}
