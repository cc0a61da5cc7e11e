using System.Globalization;
using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Rendering;
using netDxf;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Objects;
using netDxf.Tables;
using netDxf.Units;

namespace DalveDex.Export.Dxf;

/// <summary>
/// Renders a <see cref="PlanDocument"/> to a DXF document composed of <see cref="PlanRenderer"/> calls.
/// Model space holds the plan at survey coordinates: each sheet's page-millimetres are converted through the
/// projection's scale denominator, so the drawing comes out at ground size with no scale factor to apply afterwards.
/// Paper space holds one layout per sheet, sized to the printed page, with a viewport onto the matching
/// model-space area when the model is included.
/// </summary>
public static class DxfPlanWriter
{
    /// <summary>The prefix of the paper-space layout for sheet <c>n</c>.</summary>
    public const string PlanLayoutName = "PLAN";

    // Images are written beside the drawing and referenced from it; the target and the counter belong to the
    // writing thread, so they are thread-static rather than shared state.
    [ThreadStatic] private static string? imageTarget;
    /// <summary>
    /// Holds the running number used in image file names; Build sets it back to 0, so names restart
    /// at _image1 with each drawing built on this thread.
    /// </summary>
    [ThreadStatic] private static int imageCount;

    /// <summary>
    /// Writes the document to <paramref name="path"/>, then rewrites the saved header's angle declarations to the
    /// survey convention (see <see cref="DeclareSurveyAngles"/>).
    /// </summary>
    /// <param name="document">Lays the plan out.</param>
    /// <param name="path">Where to write.</param>
    /// <param name="options">Units, layouts and text sizing.</param>
    /// <param name="metadata">Stamped into the drawing.</param>
    /// <param name="progress">Reports coarse steps.</param>
    /// <param name="cancellationToken">Checked between sheets.</param>
    /// <exception cref="System.IO.IOException">netDxf declined to write the file.</exception>
    public static void Write(
        PlanDocument document, string path, DxfExportOptions options, ExportMetadata metadata,
        IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Checked before anything is built or written, so a bad argument leaves no partial file on
        // disk.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(metadata);

        // Passing the path as imagesBeside makes the PNGs land in the drawing's folder with the
        // drawing's file stem.
        DxfDocument drawing = Build(document, options, metadata, progress, path, cancellationToken);
        if (!drawing.Save(path))
            throw new IOException($"netDxf declined to write {Path.GetFileName(path)}.");
        // Runs on the saved text file, after netDxf has written it, so the angle declarations it
        // sets are what ends up on disk.
        DeclareSurveyAngles(path);
    }

    /// <summary>
    /// Rewrites the written file's header declaration of where angle zero is and which way angles run:
    /// <c>$ANGBASE</c> becomes 90 and <c>$ANGDIR</c> becomes 1 (clockwise), the survey convention.
    /// Only lines before the first <c>ENDSEC</c> are touched.
    /// </summary>
    /// <param name="path">The drawing just saved.</param>
    internal static void DeclareSurveyAngles(string path)
    {
        string[] lines = File.ReadAllLines(path);
        // The first ENDSEC closes the HEADER section; when no ENDSEC is found (-1) the whole file
        // is scanned.
        int header = Array.FindIndex(lines, line => line.Trim() == "ENDSEC");
        // The i + 2 bound keeps the value line inside the array; a variable name in the last two
        // lines is left as it is.
        for (int i = 0; i + 2 < lines.Length && (header < 0 || i < header); i++)
        {
            switch (lines[i].Trim())
            {
                // DXF stores group-code and value on alternating lines, so the code line must
                // follow the name and the value line follows that; a different group code leaves
                // the value unchanged.
                case "$ANGBASE" when lines[i + 1].Trim() == "50":
                    lines[i + 2] = "90.0";
                    break;
                case "$ANGDIR" when lines[i + 1].Trim() == "70":
                    // Group code 70 is an integer, written right-aligned in six columns like
                    // netDxf's other integer values.
                    lines[i + 2] = "     1";
                    break;
            }
        }
        // Rewrites the whole file, every line, including the ones after the header.
        File.WriteAllLines(path, lines);
    }

    /// <summary>Builds the DXF document, without saving it. Exposed because the tests want the document.</summary>
    /// <param name="document">Lays the plan out.</param>
    /// <param name="options">Units, layouts and text sizing.</param>
    /// <param name="metadata">Stamped into the drawing.</param>
    /// <param name="progress">Reports coarse steps.</param>
    /// <param name="imagesBeside">The drawing's path, beside which images are written; null writes no images.</param>
    /// <param name="cancellationToken">Checked between sheets.</param>
    /// <returns>The populated drawing.</returns>
    public static DxfDocument Build(
        PlanDocument document, DxfExportOptions options, ExportMetadata metadata,
        IProgress<ExportProgress>? progress = null, string? imagesBeside = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(metadata);
        // Both thread-static fields are reset at the start of each build, so a previous build on
        // the same thread leaves no image target or count behind.
        imageTarget = imagesBeside;
        imageCount = 0;

        // AutoCad2010 is the DXF version the drawing is saved as.
        DxfDocument drawing = new(DxfVersion.AutoCad2010);
        bool feet = options.SurveyUnits == DxfSurveyUnits.Feet;
        drawing.DrawingVariables.InsUnits = feet ? DrawingUnits.Feet : DrawingUnits.Meters;
        drawing.DrawingVariables.LUnits = LinearUnitType.Decimal;
        drawing.DrawingVariables.LUprec = 2;
        drawing.DrawingVariables.AUnits = AngleUnitType.DecimalDegrees;
        drawing.DrawingVariables.AUprec = 2;
        // $MEASUREMENT keeps the drawing within the scales programs expect: 0 imperial, 1 metric.
        drawing.DrawingVariables.AddCustomVariable(new HeaderVariable("$MEASUREMENT", 70, feet ? (short)0 : (short)1));

        // Clears any comments the document starts with, so only the lines added below are written.
        drawing.Comments.Clear();
        drawing.Comments.Add("Produced by " + metadata.ApplicationVersion);
        drawing.Comments.Add(options.DescribeUnits());
        if (!string.IsNullOrWhiteSpace(metadata.CoordinateSystem))
            drawing.Comments.Add("Coordinate system: " + metadata.CoordinateSystem);
        if (!string.IsNullOrWhiteSpace(metadata.Scale))
            drawing.Comments.Add("Plan scale: " + metadata.Scale);

        // Layers are keyed by name with ordinal comparison, so lookups such as "FRAME" must match
        // the case exactly.
        Dictionary<string, Layer> layers = CreateLayers(drawing, document.Layout.Template);

        if (options.IncludeModelSpace)
        {
            progress?.Report(new ExportProgress("Writing the plan at survey coordinates", 0.3));
            WriteModelSpace(drawing, layers, document, options, cancellationToken);
        }
        if (options.IncludePaperSpace)
        {
            progress?.Report(new ExportProgress("Writing the plan sheet", 0.6));
            WritePaperSpace(drawing, layers, document, options, cancellationToken);
        }

        // Paper-space writing leaves the last sheet's layout active; switching back means the
        // drawing opens on model space.
        drawing.Entities.ActiveLayout = netDxf.Objects.Layout.ModelSpaceName;
        return drawing;
    }

    private static RgbaColor ParseOr(string? hex, RgbaColor fallback)
    {
        // A missing or unparseable colour gives the fallback instead of stopping the export.
        try { return string.IsNullOrWhiteSpace(hex) ? fallback : RgbaColor.Parse(hex); }
        catch (FormatException) { return fallback; }
    }

    /// <summary>Creates one layer per <see cref="PlanLayers"/> entry, coloured from the template.</summary>
    private static Dictionary<string, Layer> CreateLayers(DxfDocument drawing, SurveyPlanTemplate template)
    {
        RgbaColor text = ParseOr(template.TextColour, RgbaColor.Parse("#111111"));
        // Boundary lines take the text colour when the template gives no usable boundary colour.
        RgbaColor line = ParseOr(template.BoundaryColour, text);

        Dictionary<string, Layer> layers = new(StringComparer.Ordinal);
        foreach (string name in PlanLayers.All)
        {
            // Only BOUNDARY and CONTROL-CAL take the boundary colour; every other layer takes the
            // text colour.
            RgbaColor colour = name is "BOUNDARY" or "CONTROL-CAL" ? line : text;
            Layer layer = new(name) { Color = DxfDrawingSurface.ToDxfColour(colour) };
            drawing.Layers.Add(layer);
            layers[name] = layer;
        }
        return layers;
    }

    /// <summary>Writes every sheet into model space at its ground position, one after another along the east.</summary>
    private static void WriteModelSpace(DxfDocument drawing, Dictionary<string, Layer> layers,
        PlanDocument document, DxfExportOptions options, CancellationToken cancellationToken)
    {
        drawing.Entities.ActiveLayout = netDxf.Objects.Layout.ModelSpaceName;
        (double scale, double originEasting, double originNorthing) = ModelPlacement(document, options);

        foreach (PlanSheet sheet in document.Sheets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PageRect page = sheet.Layout.Page;
            // The surface maps page millimetres to ground units through the scale and origin, so the drawing comes
            // out at the projection's own scale.
            ScreenSize pageSize = new(page.Width, page.Height);

            using DxfDrawingSurface frame = new(pageSize, layers, scale, new Vector2(originEasting, originNorthing), options.UseNominalTextHeight);
            // The transform is the identity within the frame — the scaling to ground happens in the surface.
            PlanRenderer.RenderSheet(frame, document, sheet, new PageTransform(1, 0, 0), drawPageEdge: false);

            // The frame's entities and images are added before the using scope disposes the
            // surface.
            drawing.Entities.Add(frame.Entities);
            AddImages(drawing, frame);
            // Each sheet moves east by its ground width plus 10%. With 1:500 and a 420 mm page
            // that is 420 × 0.5 × 1.1 = 231 m.
            originEasting += page.Width * scale * 1.1;   // sheets are laid out along the east
        }
    }

    /// <summary>
    /// Writes one paper-space layout per sheet, sized to the page, with a viewport onto the matching area of model
    /// space when the model is included, or the sheet itself drawn on the page otherwise.
    /// </summary>
    private static void WritePaperSpace(DxfDocument drawing, Dictionary<string, Layer> layers,
        PlanDocument document, DxfExportOptions options, CancellationToken cancellationToken)
    {
        (double scale, double originEasting, double originNorthing) = ModelPlacement(document, options);

        foreach (PlanSheet sheet in document.Sheets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A single sheet gets the bare name "PLAN"; several get "PLAN 1", "PLAN 2" and so on,
            // formatted with the invariant culture.
            string name = sheet.SheetCount > 1
                ? string.Create(CultureInfo.InvariantCulture, $"{PlanLayoutName} {sheet.Number}")
                : PlanLayoutName;
            PageRect page = sheet.Layout.Page;

            netDxf.Objects.Layout paper = new(name)
            {
                MinLimit = new Vector2(0, 0),
                MaxLimit = new Vector2(page.Width, page.Height),
            };
            drawing.Layouts.Add(paper);
            drawing.Entities.ActiveLayout = name;

            if (options.IncludeModelSpace)
            {
                // A viewport onto this sheet's ground in model space.
                Vector2 view = new(originEasting + page.Width * scale / 2.0, originNorthing - page.Height * scale / 2.0);
                Viewport viewport = new(new Vector2(page.Width / 2.0, page.Height / 2.0), page.Width, page.Height)
                {
                    ViewCenter = view,
                    ViewHeight = page.Height * scale,
                    Layer = layers["FRAME"],
                };
                drawing.Entities.Add(viewport);
                // Must advance exactly as WriteModelSpace does, so that viewport n looks at the
                // ground where sheet n was drawn.
                originEasting += page.Width * scale * 1.1;
            }
            else
            {
                using DxfDrawingSurface frame = new(new ScreenSize(page.Width, page.Height), layers, options.UseNominalTextHeight);
                PlanRenderer.RenderSheet(frame, document, sheet, new PageTransform(1, 0, 0), drawPageEdge: false);
                drawing.Entities.Add(frame.Entities);
                AddImages(drawing, frame);
            }
        }
    }

    /// <summary>Writes the surface's images as PNG files beside the drawing and references them from it.</summary>
    private static void AddImages(DxfDocument drawing, DxfDrawingSurface surface)
    {
        string? target = imageTarget;
        if (target is null || surface.Images.Count == 0) return;

        string directory = Path.GetDirectoryName(Path.GetFullPath(target)) ?? ".";
        string stem = Path.GetFileNameWithoutExtension(target);

        foreach (DxfPlacedImage placed in surface.Images)
        {
            using SkiaSharp.SKBitmap? bitmap = SkiaSharp.SKBitmap.Decode(placed.Encoded.ToArray());
            // Images that fail to decode are skipped and take no number, so the numbers stay
            // consecutive.
            if (bitmap is null) continue;

            imageCount++;
            string path = Path.Combine(directory, string.Create(CultureInfo.InvariantCulture, $"{stem}_image{imageCount}.png"));
            // Re-encoded as PNG whatever the source format was, to match the .png name.
            using (SkiaSharp.SKData encoded = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            using (FileStream output = File.Create(path))
                encoded.SaveTo(output);

            // The 96-per-inch resolution sets only the image's nominal size; the placed width and
            // height fix its size in the drawing.
            ImageDefinition definition = new(
                string.Create(CultureInfo.InvariantCulture, $"{stem}_image{imageCount}"), path, bitmap.Width, 96, bitmap.Height, 96, ImageResolutionUnits.Inches);
            drawing.Entities.Add(new netDxf.Entities.Image(definition, placed.LowerLeft, placed.Width, placed.Height)
            {
                Layer = placed.Layer,
            });
        }
    }

    /// <summary>The model-space scale, and the easting/northing the first sheet's top-left corner lands on.</summary>
    private static (double Scale, double Easting, double Northing) ModelPlacement(PlanDocument document, DxfExportOptions options)
    {
        // Every sheet is placed with the first sheet's projection, so Sheets must not be empty.
        PlanProjection projection = document.Sheets[0].Layout.Projection;
        Coordinate origin = options.LocalOrigin ?? new Coordinate(0, 0);

        // One page millimetre, in the drawing: a ground unit on the survey is a unit on the drawing, so it comes
        // out at the projection's own scale. The survey's coordinates are carried unchanged, in metres or feet
        // alike; the units are only declared in the header.
        double scale = projection.Scale.Denominator / 1000.0;
        Coordinate topLeft = projection.ToGround(new PagePoint(0, 0));
        // Subtracting the local origin moves coordinates near zero; with no origin given, true
        // coordinates are kept.
        return (scale, topLeft.Easting - origin.Easting, topLeft.Northing - origin.Northing);
    }
}
