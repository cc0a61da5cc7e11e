using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Rendering;
using DalveDex.Survey;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Operation.Union;
using Nts = NetTopologySuite.Geometries;

namespace DalveDex.Export.Reports;

/// <summary>Several parcels, in one coordinate system, drawn from their real positions on one sheet at one scale.</summary>
public sealed class SpatialComposite
{
    /// <summary>The standard gap, in metres, below which two parcels read as "close".</summary>
    public const double NearbyMetres = 50;

    /// <summary>
    /// Overlap pieces of one square centimetre or less are treated as numerical slivers and not as
    /// real shared ground.
    /// </summary>
    private const double SliverSquareMetres = 0.0001;

    /// <summary>The standard ladder, finer than the report compositor's because a plan has room for it.</summary>
    private static readonly int[] Standard =
    [
        100, 200, 250, 500, 1000, 1250, 1500, 2000, 2500, 3000, 4000, 5000,
        10000, 20000, 25000, 50000, 100000, 250000, 500000, 1000000
    ];

    private static readonly RgbaColor Ink = RgbaColor.Parse("#1A2430");
    private static readonly RgbaColor Green = RgbaColor.Parse("#0E5A3A");
    private static readonly RgbaColor Muted = RgbaColor.Parse("#5B6672");
    private static readonly RgbaColor Rule = RgbaColor.Parse("#C9D2CD");
    private static readonly RgbaColor Lime = RgbaColor.Parse("#8CC63F");
    private static readonly RgbaColor Red = RgbaColor.Parse("#C62828");

    /// <summary>One colour per parcel, honest about what each is: not a colour of price, size, or class.</summary>
    private static readonly string[] Palette =
        ["#2E7D32", "#1565C0", "#EF6C00", "#6A1B9A", "#00838F", "#AD1457", "#827717", "#4E342E"];
    private const double OuterMargin = 8, HeaderHeight = 22, StripHeight = 30, Pad = 10;

    private IReadOnlyList<ParcelPair>? analysis;

    private readonly Nts.GeometryFactory factory = new();

    /// <summary>Creates the composite.</summary>
    /// <exception cref="InvalidOperationException">
    /// The parcels are in different coordinate systems: BRIDADEX never mixes them silently.
    /// </exception>
    public SpatialComposite(IReadOnlyList<CompositeParcel> parcels)
    {
        ArgumentNullException.ThrowIfNull(parcels);
        if (parcels.Count == 0)
        {
            throw new InvalidOperationException("A composite needs at least one parcel.");
        }

        // Systems are compared trimmed and ignoring case, so incidental spacing or capitals do not
        // reject a set.
        var crs = parcels[0].Data.Info.CoordinateSystem.Trim();
        if (parcels.Any(p =>
                !string.Equals(p.Data.Info.CoordinateSystem.Trim(), crs, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "The parcels are in different coordinate systems. Coordinate systems " +
                "are never mixed silently: transform them to one system first.");
        }

        Parcels = parcels;
        CoordinateSystem = crs;

        // Extent starts from the first parcel and grows by union, which is why at least one parcel
        // is required.
        var box = parcels[0].Data.Content.Extent;
        foreach (var parcel in parcels.Skip(1))
        {
            box = box.Union(parcel.Data.Content.Extent);
        }

        Extent = box;
    }

    /// <summary>The parcels on the sheet, in the order given (the order the files came in).</summary>
    public IReadOnlyList<CompositeParcel> Parcels { get; }

    /// <summary>The one coordinate system every parcel shares. Never blank on a multi-parcel composite.</summary>
    public string CoordinateSystem { get; }

    /// <summary>The union of every parcel's own extent, in the shared coordinate system.</summary>
    public BoundingBox Extent { get; }

    /// <summary>The parcels' total ground, in square metres.</summary>
    public double TotalAreaSquareMetres => Parcels.Sum(p => p.Data.Content.Area.SquareMetres);

    /// <summary>
    /// The ground the parcels cover together, with every shared part counted once: BRIDADEX's own union
    /// of their surfaces, not the sum of their areas.
    /// </summary>
    public double CoveredAreaSquareMetres =>
        UnaryUnionOp.Union(Parcels.Select(p => Polygon(p, Origin)).ToList())?.Area ?? 0;

    /// <summary>Where the sheet's own space begins, in the shared coordinate system.</summary>
    private Nts.Coordinate Origin => new(Extent.MinEasting, Extent.MinNorthing);

    /// <summary>What each pair of parcels says about boundaries, overlap, and distance.</summary>
    public IReadOnlyList<ParcelPair> Analyse()
    {
        // Parcels is fixed at construction, so the pairwise result is computed once and reused by
        // every render.
        if (analysis is not null)
        {
            return analysis;
        }

        var result = new List<ParcelPair>();
        // Each unordered pair appears once, with i < j. That gives n(n-1)/2 pairs, for example 6
        // pairs for 4 parcels, and none for a single parcel.
        for (var i = 0; i < Parcels.Count; i++)
        {
            for (var j = i + 1; j < Parcels.Count; j++)
            {
                result.Add(Pair(Parcels[i], Parcels[j]));
            }
        }

        analysis = result;
        return result;
    }

    /// <summary>
    /// BRIDADEX's own intersection of two parcels' surfaces, as rings back in the shared coordinate
    /// system. Slivers that are not BRIDADEX's to keep are left out.
    /// </summary>
    private IEnumerable<IReadOnlyList<Coordinate>> OverlapRings(CompositeParcel a, CompositeParcel b)
    {
        var shared = Polygon(a, Origin).Intersection(Polygon(b, Origin));
        for (var i = 0; i < shared.NumGeometries; i++)
        {
            if (shared.GetGeometryN(i) is Nts.Polygon piece && piece.Area > SliverSquareMetres)
            {
                var ring = new List<DalveDex.Geometry.Coordinate>();
                ring.AddRange(piece.ExteriorRing.Coordinates
                    .Select(c => new DalveDex.Geometry.Coordinate(
                        c.X + Origin.X, c.Y + Origin.Y)));
                yield return ring;
            }
        }
    }

    /// <summary>The parcel as a closed surface in sheet-local space, for NTS to build on.</summary>
    private Nts.Geometry Polygon(CompositeParcel p, Nts.Coordinate origin)
    {
        // Coordinates are shifted by the extent's lower-left corner, so NTS works with small
        // numbers rather than full eastings and northings.
        var ring = p.Data.Ring
            .Select(c => new Nts.Coordinate(c.Easting - origin.X, c.Northing - origin.Y))
            .ToList();
        // NTS rings must be closed, so the first point is repeated at the end when the source ring
        // is open.
        if (ring.Count > 0 && !ring[0].Equals2D(ring[^1]))
        {
            ring.Add(ring[0]);
        }

        Nts.Geometry geometry = factory.CreatePolygon(ring.ToArray());
        // An invalid surface, such as a self-crossing ring, is rebuilt with a zero-width buffer so
        // that intersection and union do not throw.
        return geometry.IsValid ? geometry : geometry.Buffer(0);
    }

    private ParcelPair Pair(CompositeParcel a, CompositeParcel b)
    {
        Nts.Geometry pa = Polygon(a, Origin);
        Nts.Geometry pb = Polygon(b, Origin);
        var areaA = a.Data.Content.Area.SquareMetres;
        var areaB = b.Data.Content.Area.SquareMetres;

        var overlap = pa.Intersection(pb).Area;
        // pa and pb are in sheet-local space, so overlap and distance come out in the shared
        // system's units, which this class treats as metres.
        var distance = pa.Distance(pb);

        // NearestPoints returns exactly two points: index 0 lies on pa and index 1 on pb. They are
        // shifted back into the shared system by adding Origin.
        Nts.Coordinate[] nearest = DistanceOp.NearestPoints(pa, pb);
        var onA = new DalveDex.Geometry.Coordinate(nearest[0].X + Origin.X, nearest[0].Y + Origin.Y);
        var onB = new DalveDex.Geometry.Coordinate(nearest[1].X + Origin.X, nearest[1].Y + Origin.Y);

        ParcelRelation relation;
        var detail = string.Empty;
        if (overlap > SliverSquareMetres)
        {
            // Union area by inclusion–exclusion: areas 100 and 100 with overlap 99.95 give a union
            // of 100.05 and a ratio of 0.9990, which already counts as identical.
            var union = areaA + areaB - overlap;
            // Checked before containment: two near-identical parcels would also pass the
            // containment test.
            if (overlap / union >= 0.999)
            {
                relation = ParcelRelation.Identical;
                detail = $"{a.Name} and {b.Name} cover the same ground.";
            }
            else if (overlap >= 0.995 * Math.Min(areaA, areaB))
            {
                relation = ParcelRelation.Contained;
                // The smaller parcel is named as the one inside. On equal areas a is named first.
                detail = areaA <= areaB
                    ? $"{a.Name} lies within {b.Name}."
                    : $"{b.Name} lies within {a.Name}.";
            }
            else
            {
                relation = ParcelRelation.Overlapping;
            }
        }
        else
        {
            // A sliver at or below the threshold is reported as no overlap at all, so the
            // percentages below come out 0 as well.
            overlap = 0;
            // Touching parcels have zero distance. The 1e-9 tolerance absorbs floating-point
            // residue from the origin shift.
            relation = distance < 1e-9
                ? ParcelRelation.Touching
                : distance <= NearbyMetres
                    ? ParcelRelation.Nearby
                    : ParcelRelation.Disjoint;
        }

        // A bearing only makes sense between two distinct nearest points. When the parcels touch
        // or overlap it is left null.
        Bearing? bearing = distance > 1e-9
            ? SurveyMath.Inverse(onA, onB).Bearing
            : null;

        return new ParcelPair
        {
            A = a,
            B = b,
            Relation = relation,
            Detail = detail,
            DistanceMetres = distance < 1e-9 ? 0 : distance,
            Bearing = bearing,
            NearestOnA = onA,
            NearestOnB = onB,
            NearestCornerA = NearestCorner(a, onA),
            NearestCornerB = NearestCorner(b, onB),
            OverlapSquareMetres = overlap,
            PercentOfA = areaA > 0 ? overlap / areaA * 100 : 0,
            PercentOfB = areaB > 0 ? overlap / areaB * 100 : 0
        };
    }

    private static string NearestCorner(CompositeParcel p, DalveDex.Geometry.Coordinate at) =>
        p.Data.Content.Points
            .OrderBy(q => SurveyMath.HorizontalDistance(q.Position, at).Metres)
            .First().Id;

    /// <summary>The smallest denominator on the ladder at which the drawing fits the given size, in millimetres.</summary>
    public int DenominatorFor(double width, double height)
    {
        // Millimetres of sheet per ground unit, after 20 mm of slack on each axis; never less than
        // Pad. Example: a 400 mm wide area over 1000 m of extent gives 380/1000 = 0.38.
        var scale = Math.Min(
            Math.Max(Pad, width - 20) / Math.Max(Extent.Width, 1e-6),
            Math.Max(Pad, height - 20) / Math.Max(Extent.Height, 1e-6));
        // 0.38 mm per metre gives a wanted denominator of about 2632, so the ladder returns 3000.
        var wanted = 1000 / scale;
        foreach (var value in Standard)
        {
            if (value >= wanted)
            {
                return value;
            }
        }

        // Beyond the ladder the result rounds up to the next thousand: 1,234,567 becomes
        // 1,235,000.
        return (int)Math.Ceiling(wanted / 1000) * 1000;
    }

    /// <summary>
    /// Draws every parcel, its overlaps, its labels, the ground on its face, and a scale bar, onto a
    /// surface that has already been given its margins.
    /// </summary>
    internal int DrawDrawing(ParcelReportDocument.Sheet s, double x, double y, double w, double h,
        int denominator, double textScale = 1, int highlight = -1)
    {
        // A denominator of zero or less means the scale is chosen automatically to fit the area.
        var scale = 1000d / (denominator > 0 ? denominator : DenominatorFor(w, h));
        var ox = x + (w - Extent.Width * scale) / 2;
        var oy = y + (h - Extent.Height * scale) / 2;

        double SheetX(DalveDex.Geometry.Coordinate c) =>
            ox + (c.Easting - Extent.MinEasting) * scale;
        // Sheet y grows downward, so it is measured from the top northing; this keeps north up.
        double SheetY(DalveDex.Geometry.Coordinate c) =>
            oy + (Extent.MaxNorthing - c.Northing) * scale;
        (double x, double y) At(DalveDex.Geometry.Coordinate c) => (SheetX(c), SheetY(c));

        // Text and line weights are never scaled below 0.45 of their normal size.
        var size = Math.Max(0.45, textScale);

        // Each parcel's ground, tinted in its own colour.
        using (s.Layer("BOUNDARY"))
        {
            for (var i = 0; i < Parcels.Count; i++)
            {
                var colour = RgbaColor.Parse(Palette[i % Palette.Length]);
                var coverage = Parcels[i].Data.Ring.Select(At).ToList();
                // A fill only, with no stroke. The highlighted parcel gets a stronger tint, alpha
                // 110 against 55.
                s.Poly(coverage, null, 0,
                    colour with { A = (byte)(i == highlight ? 110 : 55) }, true);
            }
        }

        // Overlaps first, so the boundary lines go over them and read as what they are.
        using (s.Layer("ANNOTATIONS"))
        {
            foreach (var pair in Analyse().Where(p => p.HasOverlap))
            {
                foreach (var ring in OverlapRings(pair.A, pair.B))
                {
                    s.Poly(ring.Select(At).ToList(), Red, 0.35 * size,
                        Red with { A = 120 }, true);
                }
            }
        }

        // A second pass over BOUNDARY draws the outlines above the tints and the red overlaps.
        using (s.Layer("BOUNDARY"))
        {
            for (var i = 0; i < Parcels.Count; i++)
            {
                s.Poly(Parcels[i].Data.Ring.Select(At).ToList(),
                    RgbaColor.Parse(Palette[i % Palette.Length]),
                    (i == highlight ? 0.9 : 0.5) * size);
            }
        }

        using (s.Layer("POINTS"))
        {
            foreach (CompositeParcel parcel in Parcels)
            {
                foreach (var c in parcel.Data.Ring.Select(At))
                {
                    s.Dot(c.x, c.y, 0.55 * size, Ink);
                }
            }
        }

        using (s.Layer("LABELS"))
        {
            for (var i = 0; i < Parcels.Count; i++)
            {
                CompositeParcel parcel = Parcels[i];
                var ring = parcel.Data.Ring.Select(At).ToList();
                var cx = ring.Average(q => q.x);
                var cy = ring.Average(q => q.y);

                // The surveyor's point names, each nudged outward from the parcel's middle so the
                // name does not sit on the line. A parcel with too many points is left bare.
                if (ring.Count <= 80)
                {
                    // Bounded by both lists, so a ring with more vertices than named points leaves
                    // the extra vertices unlabelled.
                    for (var p = 0; p < ring.Count && p < parcel.Data.Content.Points.Count; p++)
                    {
                        var dx = ring[p].x - cx;
                        var dy = ring[p].y - cy;
                        // The floor keeps the division finite when a vertex sits exactly on the
                        // centroid.
                        var len = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
                        s.Text(ring[p].x + dx / len * 2.2 * size,
                            ring[p].y + dy / len * 2.2 * size + 0.7 * size,
                            parcel.Data.Content.Points[p].Id, 2 * size, Ink,
                            anchor: dx < -0.5
                                ? TextAnchor.Right
                                : dx > 0.5 ? TextAnchor.Left : TextAnchor.Centre);
                    }
                }

                // The parcel's name and area, at a point inside it.
                Nts.Point inside = Polygon(parcel, Origin).InteriorPoint;
                (var tx, var ty) = At(new DalveDex.Geometry.Coordinate(
                    inside.X + Origin.X, inside.Y + Origin.Y));
                s.Text(tx, ty, parcel.Name.ToUpperInvariant(), 3.4 * size,
                    RgbaColor.Parse(Palette[i % Palette.Length]), bold: true);
                s.Text(tx, ty + 4.2 * size, parcel.Data.AreaTexts().Item1, 2.4 * size, Ink);
            }
        }

        // A north arrow and a scale bar.
        using (s.Layer("NORTH_ARROW"))
        {
            var ax = x + w - 9 * size;
            var ay = y + 8 * size;
            s.Line(ax, ay + Pad * size, ax, ay, 0.4 * size, Ink);
            s.Poly(new[] { (ax, ay - 0.8 * size), (ax - 1.5 * size, ay + 3 * size),
                (ax + 1.5 * size, ay + 3 * size) }, Ink, 0.15, Ink);
            s.Text(ax, ay - 2.6 * size, "N", 3.2 * size, Ink, bold: true);
        }

        using (s.Layer("SCALE"))
        {
            // A round number of metres: a fifth of the drawing width.
            var wanted = w * 0.2 / scale;
            // Magnitude is the power of ten at or below the wanted length.
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(wanted, 1e-6))));
            var step = wanted / magnitude;
            // The bar is snapped to 1, 2 or 5 times that power. For example, wanted 37 m gives
            // magnitude 10 and step 3.7, so the bar is 20 m.
            var metres = (step >= 5 ? 5 : step >= 2 ? 2 : 1) * magnitude;

            var bx = x + 8 * size;
            var by = y + h - 8 * size;
            var barWidth = metres * scale;
            s.Line(bx, by, bx + barWidth, by, 0.5 * size, Ink);
            s.Line(bx, by - 1.4 * size, bx, by + 1.4 * size, 0.4 * size, Ink);
            s.Line(bx + barWidth, by - 1.4 * size, bx + barWidth, by + 1.4 * size, 0.4 * size, Ink);
            s.Text(bx, by - 2.2 * size, "0", 2.6 * size, Ink);
            s.Text(bx + barWidth, by - 2.2 * size,
                metres.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " m",
                2.6 * size, Ink);
            s.Text(bx, by + 4.4 * size,
                $"Scale 1 : {(denominator > 0 ? denominator : DenominatorFor(w, h))}", 2.8 * size, Ink,
                anchor: TextAnchor.Left, bold: true);
        }

        // Returns the denominator actually used, so callers can print it even when it was chosen
        // automatically.
        return denominator > 0 ? denominator : DenominatorFor(w, h);
    }

    /// <summary>
    /// The drawing as bare pixel data, for a list's or a preview's portrait: the same drawing
    /// <see cref="WritePng"/> composes, with none of a sheet's caption, so it reduces small.
    /// </summary>
    public void WriteFigurePng(int widthPixels, int heightPixels, int highlight, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using SkiaSharp.SKSurface surface =
            SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(widthPixels, heightPixels,
                SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul))
            ?? throw new InvalidOperationException("There was not enough memory for the picture.");
        // The longer side of the picture is treated as 240 mm, so that text sizes in millimetres
        // scale with the pixel size.
        var dotsPerMillimetre = Math.Max(widthPixels, heightPixels) / 240d;
        using (var graphics = new Rendering.Skia.SkiaDrawingSurface(surface.Canvas,
                   new ScreenSize(widthPixels, heightPixels)))
        {
            graphics.Clear(RgbaColor.Parse("#FFFFFF"));
            DrawDrawing(new ParcelReportDocument.Sheet(graphics, dotsPerMillimetre),
                0, 0, widthPixels / dotsPerMillimetre, heightPixels / dotsPerMillimetre, 0,
                highlight: highlight);
        }
        surface.Canvas.Flush();
        using SkiaSharp.SKImage image = surface.Snapshot();
        using SkiaSharp.SKData encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        encoded.SaveTo(stream);
    }

    /// <summary>Where the drawing sits on the sheet, with a small margin around it, in sheet millimetres.</summary>
    public PageRect DrawingBounds(CompositeSheetSettings sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        (var x, var y, var w, var h) = DrawingArea(sheet);
        // Uses the same scale rule as DrawDrawing, so the returned rectangle matches where the
        // drawing lands.
        var scale = 1000d / (sheet.Denominator > 0 ? sheet.Denominator : DenominatorFor(w, h));
        var width = Extent.Width * scale;
        var height = Extent.Height * scale;
        const double margin = 6;
        return new PageRect(
            x + (w - width) / 2 - margin,
            y + (h - height) / 2 - margin,
            width + 2 * margin,
            height + 2 * margin);
    }

    /// <summary>Whether the drawing at the given scale fits the sheet once the caption is reserved.</summary>
    public bool Fits(CompositeSheetSettings sheet, int denominator)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        (var x, var y, var w, var h) = DrawingArea(sheet);
        _ = x; _ = y;
        var scale = 1000d / denominator;
        // The 20 mm of slack matches the one DenominatorFor keeps, so an automatic denominator
        // always passes this test.
        return Extent.Width * scale + 20 <= w && Extent.Height * scale + 20 <= h;
    }

    /// <summary>
    /// This is the area inside the frame, below the header and above the bottom strip. Render,
    /// DrawingBounds and Fits all share it.
    /// </summary>
    private static (double x, double y, double w, double h) DrawingArea(CompositeSheetSettings sheet) =>
        (OuterMargin + 3, OuterMargin + HeaderHeight,
            sheet.Width - 2 * OuterMargin - 6, sheet.Height - HeaderHeight - 2 * OuterMargin
                - StripHeight);

    /// <summary>Draws the sheet: frame, title block, scale bar, north arrow, figures, and provenance.</summary>
    public void Render(IDrawingSurface surface, double pixelsPerMillimetre,
        CompositeSheetSettings sheet, bool clearBackground = true)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(sheet);
        var s = new ParcelReportDocument.Sheet(surface, pixelsPerMillimetre);
        if (clearBackground)
        {
            surface.Clear(RgbaColor.Parse("#FFFFFF"));
        }

        var width = sheet.Width;
        var height = sheet.Height;

        using (s.Layer("FRAME"))
        {
            s.Rect(8, 8, width - 16, height - 16, Ink, 0.5, null);
            s.Rect(8, 8 + HeaderHeight - 3, width - 16, 1, null, 0, Lime);
        }

        using (s.Layer("TITLE_BLOCK"))
        {
            s.Text(13, 19, "BRIDADEX", 8 * 1.0, Green, anchor: TextAnchor.Left, bold: true);
            s.Text(width - 8 - 5, 18, sheet.Title.ToUpperInvariant(), 5,
                Ink, anchor: TextAnchor.Right, bold: true);
        }

        (var x, var y, var w, var h) = DrawingArea(sheet);
        // DrawDrawing reports the denominator it used, and the strip prints it.
        var denominator = DrawDrawing(s, x, y, w, h, sheet.Denominator, 1.0);

        using (s.Layer("TITLE_BLOCK"))
        {
            // A colour key, so no two parcels are told apart by hue and nothing more.
            var ky = y + 4.0;
            // The key stops 14 mm above the drawing's bottom, so a long parcel list is cut off
            // rather than running into the scale bar.
            for (var i = 0; i < Parcels.Count && ky < y + h - 14.0; ky += 4.4, i++)
            {
                s.Rect(x + 2, ky - 2.6, 4, 3, RgbaColor.Parse(Palette[i % Palette.Length]),
                    0.3, RgbaColor.Parse(Palette[i % Palette.Length]) with { A = 90 });
                s.Text(x + 8, ky, $"{Parcels[i].Name}  ·  {Parcels[i].Data.AreaTexts().Item1}", 2.6,
                    Ink, anchor: TextAnchor.Left);
            }

            // The overlap entry reuses the ky left by the loop, so it sits directly below the last
            // parcel shown.
            if (Analyse().Any(p => p.HasOverlap) && ky < y + h - Pad)
            {
                s.Rect(x + 2, ky - 2.6, 4, 3, Red, 0.3, Red with { A = 120 });
                s.Text(x + 8, ky, "Overlap", 2.6, Ink, anchor: TextAnchor.Left);
            }
        }

        // The strip along the sheet's bottom: the facts the drawing itself does not know.
        using (s.Layer("TITLE_BLOCK"))
        {
            var strip = height - 8 - StripHeight;
            s.Line(8, strip, width - 8, strip, 0.3, Ink);
            var col = 13.0;
            var col2 = 8 + (width - 16) * 0.38;
            var col3 = 8 + (width - 16) * 0.72;
            string[] left =
            [
                Field("Project", sheet.Project), Field("Client", sheet.Client),
                Field("Surveyor", sheet.Surveyor)
            ];
            string[] right =
            [
                Field("Coordinate system", CoordinateSystem.Length == 0 ? "Not stated" : CoordinateSystem),
                Field("Date", sheet.Date),
                Field("Parcels", Parcels.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
            ];
            for (var i = 0; i < left.Length; i++)
            {
                s.Text(col, strip + 7 + i * 6.5, left[i], 2.9, Ink, anchor: TextAnchor.Left);
                s.Text(col2, strip + 7 + i * 6.5, right[i], 2.9, Ink, anchor: TextAnchor.Left);
            }

            s.Text(col3, strip + 7, $"Scale 1 : {denominator}", 3.6, Ink, anchor: TextAnchor.Left, bold: true);
            s.Text(col3, strip + 7 + 6.5, "One scale for every parcel,", 2.6, Muted, anchor: TextAnchor.Left);
            s.Text(col3, strip + 7 + 11, "each at its real position", 2.6, Muted, anchor: TextAnchor.Left);

            // The footer, small and centred.
            s.Text(width / 2, height - 8 - 2.5, sheet.Footer, 2.4, Muted);
        }
    }

    private static string Field(string label, string value) =>
        label + ": " + (string.IsNullOrWhiteSpace(value) ? "Not provided" : value.Trim());

    /// <summary>Writes a one-page vector PDF of the sheet: the same drawing the picture shows.</summary>
    public void WritePdf(Stream stream, CompositeSheetSettings sheet)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(sheet);
        // 72 points to the inch over 25.4 mm, so the PDF page is measured in points and prints at
        // the sheet's true size.
        const double pixelsPerMillimetre = PageUnits.PointsPerInch / PageUnits.MillimetresPerInch;
        var metadata = new SkiaSharp.SKDocumentPdfMetadata
        {
            Title = sheet.Title,
            Creator = "BRIDADEX",
            Producer = "BRIDADEX",
            Creation = DateTime.Now,
            RasterDpi = 600
        };
        using SkiaSharp.SKDocument document = SkiaSharp.SKDocument.CreatePdf(stream, metadata)
            ?? throw new InvalidOperationException("Skia declined to open a PDF document.");
        SkiaSharp.SKCanvas canvas = document.BeginPage(
            (float)(sheet.Width * pixelsPerMillimetre), (float)(sheet.Height * pixelsPerMillimetre));
        // EndPage runs even if rendering throws, so the document is never left with a page still
        // open.
        try
        {
            using var graphics = new Rendering.Skia.SkiaDrawingSurface(canvas,
                new ScreenSize(sheet.Width * pixelsPerMillimetre, sheet.Height * pixelsPerMillimetre));
            Render(graphics, pixelsPerMillimetre, sheet);
        }
        finally
        {
            document.EndPage();
        }

        document.Close();
        stream.Flush();
    }

    /// <summary>Writes the sheet as a PNG, at the sheet's printed size.</summary>
    public void WritePng(double dotsPerInch, Stream stream, CompositeSheetSettings sheet)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(sheet);
        var pixelsPerMillimetre = dotsPerInch / PageUnits.MillimetresPerInch;
        var pixelWidth = (int)Math.Round(sheet.Width * pixelsPerMillimetre);
        var pixelHeight = (int)Math.Round(sheet.Height * pixelsPerMillimetre);
        // Each side is capped at 20,000 pixels. An A1 sheet, 841 mm wide, at 600 dpi is about
        // 19,866 pixels and still passes.
        if (pixelWidth > Images.PngPlanWriter.MaximumPixelsPerSide || pixelHeight > Images.PngPlanWriter.MaximumPixelsPerSide)
        {
            throw new InvalidOperationException(
                $"{pixelWidth} × {pixelHeight} pixels is larger than BRIDADEX will produce. " +
                "Choose a lower resolution.");
        }

        using SkiaSharp.SKSurface surface =
            SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(pixelWidth, pixelHeight,
                SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul))
            ?? throw new InvalidOperationException("There was not enough memory for the image.");
        using (var graphics = new Rendering.Skia.SkiaDrawingSurface(surface.Canvas,
                   new ScreenSize(pixelWidth, pixelHeight)))
        {
            Render(graphics, pixelsPerMillimetre, sheet);
        }

        surface.Canvas.Flush();
        using SkiaSharp.SKImage image = surface.Snapshot();
        using SkiaSharp.SKData encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        encoded.SaveTo(stream);
    }

    /// <summary>Writes the sheet as a DXF, one drawing unit to the sheet millimetre.</summary>
    public void WriteDxf(string path, CompositeSheetSettings sheet)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(sheet);

        // One grid unit to the sheet millimetre, so the title block prints at its stated size.
        var document = new netDxf.DxfDocument(netDxf.Header.DxfVersion.AutoCad2013);
        document.DrawingVariables.InsUnits = netDxf.Units.DrawingUnits.Millimeters;
        document.Comments.Clear();
        document.Comments.Add("Produced by BRIDADEX: composite plan, one drawing unit per sheet millimetre");
        var layers = new Dictionary<string, netDxf.Tables.Layer>(StringComparer.Ordinal);
        // Every plan layer is created up front, so each s.Layer name used while rendering already
        // exists in the dictionary.
        foreach (var name in DalveDex.Layout.PlanLayers.All)
        {
            var layer = new netDxf.Tables.Layer(name)
            {
                Color = Dxf.DxfDrawingSurface.ToDxfColour(RgbaColor.Parse("#111111"))
            };
            document.Layers.Add(layer);
            layers[name] = layer;
        }

        using var surface = new Dxf.DxfDrawingSurface(new ScreenSize(sheet.Width, sheet.Height),
            layers, false);
        // A scale of one pixel per millimetre makes each DXF unit one sheet millimetre.
        Render(surface, 1, sheet);
        document.Entities.Add(surface.Entities);
        if (!document.Save(path))
        {
            throw new System.IO.IOException($"netDxf declined to write {System.IO.Path.GetFileName(path)}.");
        }
    }
}
