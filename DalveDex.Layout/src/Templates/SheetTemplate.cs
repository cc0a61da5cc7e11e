using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveDex.Layout.Templates;

/// <summary>
/// One page design: the paper, the page's ink, the blank regions on it, and where the
/// dynamic parts go.
/// </summary>
/// <remarks>
/// <para>
/// Every coordinate is a 0..1 fraction of the <b>placed drawing page</b>, with Y measured from
/// its top, exactly as <see cref="PageRect" /> measures, so a template is independent of the
/// sheet it is printed on. <see cref="PlacedOn" /> maps the design onto a printable page,
/// keeping its aspect ratio.
/// </para>
/// <para>
/// A <b>drawing area</b> brackets the picture: the picture is drawn to fit it. A <b>fixed region</b>
/// is a place no dynamic element may overlap (see <see cref="FitProblem" />).
/// </para>
/// <para>
/// A template is stored as one indented JSON text file, with enums written by name.
/// </para>
/// </remarks>
public sealed record SheetTemplate
{
    /// <summary>The only format this program writes. A reader refuses a larger one.</summary>
    public const int CurrentVersion = 2;

    /// <summary>The conventional file extension, with its leading dot.</summary>
    public const string Extension = ".geotemplate";

    // Indented JSON, enums as text — files a person can still read and diff.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true
        , Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Whether the fixed regions are masked; when set, the survey tables may overlap them.</summary>
    public bool MaskFixedRegions { get; init; }

    /// <summary>Whether the drawing goes behind the fixed regions; when set, the survey tables may overlap them.</summary>
    public bool DrawBehindFixedRegions { get; init; }

    /// <summary>The format version this template was written in.</summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>A random identifier; Name is for people.</summary>
    public string Id { get; init; } = System.Guid.NewGuid().ToString("N");

    /// <summary>Its display name.</summary>
    public string Name { get; init; } = "Template";

    /// <summary>Where it came from (empty when built by hand).</summary>
    public string SourceFile { get; init; } = string.Empty;

    /// <summary>SHA-256 of the source, hex (empty when built by hand). See <see cref="SourceFile" />.</summary>
    public string SourceSha256 { get; init; } = string.Empty;

    /// <summary>The source's own linear unit, as given (see <see cref="SourceFile" />).</summary>
    public string SourceUnits { get; init; } = "Millimetres";

    /// <summary>When it was made (UTC).</summary>
    public System.DateTime Created { get; init; } = System.DateTime.UtcNow;

    /// <summary>The paper's name, as <see cref="PaperSize" /> spells it.</summary>
    public string PaperName { get; init; } = "A3";

    /// <summary>The paper's width, millimetres — <b>authoritative</b>, unlike the derived <see cref="Orientation" />.</summary>
    public double PaperWidthMillimetres { get; init; } = 297;

    /// <summary>The paper's height, millimetres (see <see cref="PaperWidthMillimetres" />).</summary>
    public double PaperHeightMillimetres { get; init; } = 420;

    /// <summary>Its ink — polylines, rectangles, text — in page fractions.</summary>
    public IReadOnlyList<TemplateEntity> Entities { get; init; } = System.Array.Empty<TemplateEntity>();

    /// <summary>Its blank regions.</summary>
    public IReadOnlyList<TemplateRegion> Regions { get; init; } = System.Array.Empty<TemplateRegion>();

    /// <summary>
    /// Named anchor points as page fractions [X,Y]. Empty means "put them somewhere sensible",
    /// which is the program's job.
    /// </summary>
    public IReadOnlyDictionary<string, double[]> Anchors { get; init; } = new Dictionary<string, double[]>();

    /// <summary>Whether the heading is drawn at all.</summary>
    public bool DrawHeading { get; init; } = true;

    /// <summary>The page spacing; null when the template doesn't set one.</summary>
    public TemplateSpacing? Spacing { get; init; }

    /// <summary>Whether the plan's own colours are printed rather than one style for everything.</summary>
    public bool UsePlanInk { get; init; } = true;

    /// <summary>Which North-point design the template draws.</summary>
    public string NorthArrowStyle { get; init; } = "Arrow";

    /// <summary>The orientations the template is designed for. Portrait alone by default.</summary>
    public IReadOnlyList<PageOrientation> SupportedOrientations { get; init; } = [PageOrientation.Portrait];

    /// <summary>Whether the template is portrait or landscape, derived from the paper's width and height. Never stored.</summary>
    [JsonIgnore]
    public PageOrientation Orientation =>
        PaperWidthMillimetres > PaperHeightMillimetres ? PageOrientation.Landscape : PageOrientation.Portrait;

    /// <summary>The paper's dimensions — a custom paper is always given portrait.</summary>
    [JsonIgnore]
    public PaperSize Paper
    {
        get
        {
            // Lookup is by the stored name alone; for a known paper the stored width and height
            // are not consulted here.
            var known = PaperSize.FromName(PaperName);
            // A name that resolves to the known "Custom" entry is rebuilt from the stored
            // millimetres, so a custom sheet keeps its own size; the shorter side becomes the
            // width, which is why a custom paper always comes back portrait.
            return known is not null && known.Name != "Custom"
                ? known
                : PaperSize.Custom(Name, System.Math.Min(PaperWidthMillimetres, PaperHeightMillimetres)
                    , System.Math.Max(PaperWidthMillimetres, PaperHeightMillimetres), LengthUnit.Millimetre);
        }
    }

    /// <summary>
    /// The drawing area — the region the picture is fitted to. A template without one still works:
    /// a default area inset from the page's edges is used.
    /// </summary>
    [JsonIgnore]
    public TemplateRegion DrawingArea =>
        Regions.FirstOrDefault(r => r.Kind == TemplateRegionKind.DrawingArea)
        ?? new TemplateRegion
        { Kind = TemplateRegionKind.DrawingArea, Name = "Drawing area", X = 0.07, Y = 0.07
            , Width = 0.86, Height = 0.86 };

    /// <summary>Writes the template as one indented JSON file.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Reads a template back. Refuses a newer version than this build understands.</summary>
    public static SheetTemplate FromJson(string json)
    {
        // Both a malformed file and a literal "null" document end up as the same FormatException,
        // so callers need to catch one exception type only.
        SheetTemplate? template;
        try { template = JsonSerializer.Deserialize<SheetTemplate>(json, Json); }
        catch (JsonException ex) { throw new FormatException("This is not a GEO3NEX template file.", ex); }

        if (template is null) throw new FormatException("This is not a GEO3NEX template file.");
        // Only a newer version is refused; an older or zero version is returned as read, with
        // unset members keeping their initializer defaults.
        if (template.Version > CurrentVersion)
            throw new FormatException($"This template was made by a newer GEO3NEX (format {template.Version}); this version reads format {CurrentVersion}.");
        return template;
    }

    /// <summary>
    /// Returns where a drawing page sits once the template is placed on it: the largest
    /// aspect-preserving rectangle the printable page holds, centred.
    /// </summary>
    public PageRect PlacedOn(PageRect page)
    {
        // The smaller of the two ratios keeps the whole sheet on the page. Example: 297×420 paper
        // on a 400×400 page gives scale min(1.347, 0.952) = 0.952, so 283×400, centred with about
        // 58.5 to each side.
        var scale = System.Math.Min(page.Width / PaperWidthMillimetres, page.Height / PaperHeightMillimetres);
        var w = PaperWidthMillimetres * scale;
        var h = PaperHeightMillimetres * scale;
        // Zero paper dimensions would make the scale infinite or NaN; nothing here guards against
        // that.
        return new PageRect(page.X + (page.Width - w) / 2, page.Y + (page.Height - h) / 2, w, h);
    }

    /// <summary>Maps a template fraction onto a drawing page.</summary>
    public PageRect ToPage(TemplateRegion region, PageRect page)
    {
        System.ArgumentNullException.ThrowIfNull(region);
        // Fractions are taken of the placed sheet, not the raw page, so the region stays where it
        // was designed whatever blank bands the centring adds.
        var p = PlacedOn(page);
        return new PageRect(p.X + region.X * p.Width, p.Y + region.Y * p.Height
            , region.Width * p.Width, region.Height * p.Height);
    }

    /// <summary>Maps a template fraction <b>point</b> onto a drawing page (Y still from the top).</summary>
    public PagePoint ToPage(double[] point, PageRect page)
    {
        System.ArgumentNullException.ThrowIfNull(point);
        var p = PlacedOn(page);
        // The point must hold at least two values; a shorter array throws IndexOutOfRangeException
        // here.
        return new PagePoint(p.X + point[0] * p.Width, p.Y + point[1] * p.Height);
    }

    /// <summary>
    /// The whole template's scale factor on a drawing page — paper millimetres to page millimetres.
    /// </summary>
    public double ScaleOn(PageRect page) => PlacedOn(page).Width / PaperWidthMillimetres;

    /// <summary>
    /// The template's box for an element of the given kind on a drawing page, or null when the
    /// template has no visible entity of that kind — caller's choice then.
    /// </summary>
    public PageRect? PlaceholderOn(TemplateEntityKind kind, PageRect page) => Placeholder(kind, page);

    /// <summary>
    /// The template's own border on a drawing page: the <b>largest</b> visible rectangle among its
    /// entities that spans more than 60% of the placed page each way, else the placed page itself.
    /// "Largest" is what makes the frame beat a smaller incidental box (a title cell).
    /// </summary>
    public PageRect BorderOn(PageRect page)
    {
        var placed = PlacedOn(page);
        PageRect? best = null;
        foreach (var e in Entities.Where(e => e.Kind == TemplateEntityKind.Rectangle && !e.Hidden && e.Points.Count >= 2))
        {
            // Only the first two points are read, as opposite corners; further points on the
            // rectangle are ignored.
            var a = ToPage(e.Points[0], page);
            var b = ToPage(e.Points[1], page);
            // Corners may be given in either order, so the box is normalised with Min and Abs to a
            // non-negative width and height.
            var r = new PageRect(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y)
                , System.Math.Abs(b.X - a.X), System.Math.Abs(b.Y - a.Y));
            // Both sides must exceed 60% of the placed sheet; one long, thin rule box fails and is
            // skipped.
            if (r.Width <= placed.Width * 0.6 || r.Height <= placed.Height * 0.6) continue; // a subframe, not the frame
            // Ties in area keep the earlier entity, so entity order decides between equal frames.
            if (best is null || r.Width * r.Height > best.Value.Width * best.Value.Height) best = r;
        }
        // With no qualifying rectangle, the whole placed sheet serves as the border.
        return best ?? placed;
    }

    private PageRect? Placeholder(TemplateEntityKind kind, PageRect page)
    {
        // Only the first visible entity of the kind counts; later duplicates are never used as
        // placeholders.
        var entity = Entities.FirstOrDefault(e => e.Kind == kind && !e.Hidden && e.Points.Count >= 2);
        if (entity is null) return null;
        var a = ToPage(entity.Points[0], page);
        var b = ToPage(entity.Points[1], page);
        return new PageRect(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y)
            , System.Math.Abs(b.X - a.X), System.Math.Abs(b.Y - a.Y));
    }

    /// <summary>
    /// Whether everything dynamic fits the template: every usable dynamic element box inside the
    /// drawing area, and none of them on a fixed region. Returns a message naming the first
    /// element that doesn't fit — empty when it all fits.
    /// </summary>
    public string FitProblem(PageRect page, IEnumerable<(string Name, PageRect Box)> @dynamic)
    {
        System.ArgumentNullException.ThrowIfNull(@dynamic);

        // Half a millimetre of slack for rounding.
        var drawing = ToPage(DrawingArea, page).Inset(-0.5);
        // Boxes that are not usable are skipped entirely, so they are never reported as misfits.
        foreach (var (name, box) in @dynamic.Where(d => d.Box.IsUsable))
        {
            // Containment is tested before fixed regions, so an element both outside and
            // overlapping is reported as outside.
            if (!drawing.Contains(box)) return $"The {name} runs outside the template's drawing area.";

            // When the fixed regions are masked or drawn over, the survey tables may overlap them.
            if ((MaskFixedRegions || DrawBehindFixedRegions) && name.Equals("survey", System.StringComparison.OrdinalIgnoreCase)) continue;
            // Each fixed region is mapped through the same placement as the drawing area, so both
            // checks use page coordinates.
            var overlapped = Regions
                .Where(r => r.IsFixed)
                .FirstOrDefault(r => ToPage(r, page).Intersects(box));
            if (overlapped is not null)
                return $"The {name} overlaps the template's {(overlapped.Name.Length > 0 ? overlapped.Name : overlapped.Kind.ToString())}.";
        }
        // An empty string means everything fits, including when there are no dynamic elements at
        // all.
        return string.Empty;
    }
}
