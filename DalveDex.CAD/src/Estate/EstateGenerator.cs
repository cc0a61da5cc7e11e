/*
 * Builds subdivision layouts for a surveyed parcel using NetTopologySuite geometry in a metric
 * projected frame. Boundary turns a coordinate ring into a validated polygon. Generate validates
 * the options, buffers the road centrelines into corridors, and tries up to eight normalised
 * orientations. Each orientation is tried against every road network from BuildRoadNetworks and
 * four grid phases, and the surviving layouts are ranked with Score. Candidate does the work for
 * one combination: it rotates the parcel minus roads into a local frame, tiles plot cells, filters
 * them, transforms them back, and checks that boundary area equals roads plus plots plus
 * remainder. Repartition reuses Candidate on a selected region.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;
using NetTopologySuite.IO;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.OverlayNG;
using NetTopologySuite.Operation.Union;

namespace DalveDex.CAD.Estate;

using Coordinate = DalveDex.Geometry.Coordinate;
using Geometry = NetTopologySuite.Geometries.Geometry;

/// <summary>Generates a CAD-ready, road-fronting subdivision with fixed plots and strict area accounting.</summary>
public static class EstateGenerator
{
    /// <summary>
    /// Shared factory with the default precision model; every cell, plot and empty placeholder
    /// polygon is created through it.
    /// </summary>
    private static readonly GeometryFactory Factory = new();

    /// <summary>Creates a closed polygon from an open or closed user surveyed ring (metres).</summary>
    public static Polygon Boundary(IReadOnlyList<Coordinate> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        // Easting maps to X and Northing to Y.
        var coords = ring.Select(p => new NetTopologySuite.Geometries.Coordinate(p.Easting, p.Northing)).ToList();
        // Drops a repeated closing point so open and closed rings are handled alike. A square
        // given as five points, with the first point repeated at the end, becomes four points and
        // passes the duplicate check.
        if (coords.Count > 1 && coords[0].Equals2D(coords[^1])) coords.RemoveAt(coords.Count - 1);
        if (coords.Count < 3 || coords.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)) ||
            coords.DistinctBy(p => (p.X, p.Y)).Count() != coords.Count)
            throw new ArgumentException("The boundary needs at least three distinct finite coordinates, with no duplicate vertices.", nameof(ring));
        // Closes the ring again with a separate copy of the first coordinate, because NTS polygon
        // shells must end where they start.
        coords.Add(coords[0].Copy());
        var polygon = Factory.CreatePolygon(coords.ToArray());
        // IsValid rejects self-intersecting rings; the area test rejects rings whose points are
        // all collinear.
        if (!polygon.IsValid || polygon.Area <= 0) throw new ArgumentException("The boundary is invalid or self-intersecting.", nameof(ring));
        return polygon;
    }

    /// <summary>Generates valid alternatives with CAD-native Polyline road data.</summary>
    public static IReadOnlyList<EstateLayout> Generate(
        Polygon boundary,
        string crs,
        EstateOptions options,
        IReadOnlyList<IReadOnlyList<Coordinate>> roadAlignments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(boundary);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(roadAlignments);
        // Checked again here because callers may pass a polygon that did not come from Boundary.
        if (!boundary.IsValid || boundary.IsEmpty || boundary.Area <= 0)
            throw new ArgumentException("The parent boundary is invalid.", nameof(boundary));
        if (string.IsNullOrWhiteSpace(crs))
            throw new ArgumentException("A projected CRS in metres must be selected.", nameof(crs));
        // Setback and reserve area may be zero, while the plot dimensions, minimum area, minimum
        // frontage and road width must be strictly positive.
        if (new[] { options.Width, options.Depth, options.MinimumArea, options.MinimumFrontage, options.RoadWidth }.Any(v => !double.IsFinite(v) || v <= 0) ||
            new[] { options.RoadSetback, options.RequiredReserveArea }.Any(v => !double.IsFinite(v) || v < 0) ||
            !double.IsFinite(options.OrientationDegrees))
            throw new ArgumentException("Plot dimensions, minimum area/frontage and road width must be finite and positive.", nameof(options));
        var expectedArea = options.Width * options.Depth;
        // A TargetArea of zero means no target. The tolerance is the larger of 0.01 m² or a
        // millionth of width × depth: for a 20 × 30 plot the tolerance is 0.01, so 600.005 passes
        // and 600.02 fails.
        var areaConflict = options.TargetArea < 0 ||
                           (options.TargetArea > 0 && Math.Abs(options.TargetArea - expectedArea) > Math.Max(0.01, expectedArea * 1e-6));
        // A NaN target makes both comparisons above false, so only the finiteness test rejects it.
        if (!double.IsFinite(options.TargetArea) || areaConflict)
            throw new ArgumentException("Requested area and width × depth disagree. Correct the dimensions or area before generating.", nameof(options));
        // Distribute merges leftover land into plots and Optimize accepts clipped pieces, so
        // strict dimensions are only compatible with OpenSpace.
        if (options.StrictDimensions && options.Remainder != RemainderPolicy.OpenSpace)
            throw new ArgumentException("Distributing or optimizing remaining land changes exact dimensions. Turn off strict dimensions explicitly to allow this.", nameof(options));
        if (roadAlignments.Count == 0) throw new ArgumentException("Provide a road alignment or at least two points defining the access direction.", nameof(roadAlignments));
        // The with-expression creates a new options record carrying the centrelines, so returned
        // layouts include them and the caller's instance is left as it was.
        options = options with { RoadCenterlines = roadAlignments.Select(r => (IReadOnlyList<double[]>)r.Select(p => new[] { p.Easting, p.Northing }).ToList()).ToList() };
        var lines = new List<LineString>();
        foreach (var alignment in roadAlignments)
        {
            if (alignment.Count < 2 || alignment.Any(p => !double.IsFinite(p.Easting) || !double.IsFinite(p.Northing)))
                throw new ArgumentException("Each road needs two or more finite centerline coordinates.", nameof(roadAlignments));
            lines.Add(Factory.CreateLineString(alignment.Select(p => new NetTopologySuite.Geometries.Coordinate(p.Easting, p.Northing)).ToArray()));
        }
        // Each corridor reaches half the road width plus the setback on either side of its
        // centreline; a quadrant segment count of 1 gives coarse, chamfered ends.
        var roadUnion = UnaryUnionOp.Union(lines.Select(l => l.Buffer(options.RoadWidth / 2 + options.RoadSetback, 1)).ToList());
        // Uses the raw centrelines, not the buffers: at least one must come within the corridor
        // half-width of the parcel's boundary ring.
        if (UnaryUnionOp.Union([.. lines.Cast<Geometry>()]).Distance(boundary.Boundary) > Math.Max(1e-6, options.RoadWidth / 2 + options.RoadSetback))
            throw new ArgumentException("The selected road does not reach or run alongside the parent parcel. Move the entrance/alignment to the boundary.", nameof(roadAlignments));
        // Candidate angles are the requested orientation and, when comparing, its perpendicular
        // plus the bearing of every boundary edge.
        var angles = new List<double> { options.OrientationDegrees };
        if (options.CompareOrientations)
        {
            angles.Add(options.OrientationDegrees + 90);
            var corners = boundary.ExteriorRing.Coordinates;
            angles.AddRange(Enumerable.Range(0, corners.Length - 1).Select(i => Math.Atan2(corners[i + 1].Y - corners[i].Y, corners[i + 1].X - corners[i].X) * 180 / Math.PI));
        }
        var candidates = new List<EstateLayout>();
        // Angles are folded into [0, 180) because a grid turned by 180° has the same axes: −30
        // becomes 150 and 270 becomes 90. Only the first eight distinct values are tried.
        foreach (var angle in angles.Select(a => (a % 180 + 180) % 180).Distinct().Take(8))
        {
            foreach (var (surfaced, accessed) in BuildRoadNetworks(boundary, lines, roadUnion, options, angle))
            foreach (var phase in Enumerable.Range(0, 4))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var layout = Candidate(boundary, surfaced, accessed, crs, options, angle, phase, cancellationToken);
                    // Keeps a layout only if it has plots and its reserved land meets the required
                    // reserve, allowing the layout's accounting tolerance as slack.
                    if (layout.Plots.Count > 0 && layout.ReservedArea + layout.AreaTolerance >= options.RequiredReserveArea) candidates.Add(layout);
                }
                catch (InvalidOperationException) { }
            }
        }
        if (candidates.Count == 0) throw new InvalidOperationException("No accessible plots satisfy these dimensions and frontage constraints. Adjust the road alignment, dimensions or remainder policy.");
        // Layouts with identical road and plot geometry are collapsed, then ranked by the strategy
        // score, with ties broken by orientation. At most eight are returned.
        return [.. candidates.DistinctBy(r => r.RoadsWkt + "|" + string.Join("|", r.Plots.Select(p => p.Wkt)))
            .OrderByDescending(r => Score(r, options.Strategy)).ThenBy(r => r.OrientationDegrees).Take(8)];
    }

    private static EstateLayout Candidate(Polygon boundary, Geometry roads, Geometry accessRoads, string crs, EstateOptions options, double angle, int phase, CancellationToken ct)
    {
        var center = boundary.Centroid.Coordinate;
        // Translates the centroid to the origin and then rotates by −angle, so the grid axes
        // become the local X and Y axes; the inverse maps plots back.
        var localTransform = AffineTransformation.TranslationInstance(-center.X, -center.Y);
        localTransform.Rotate(-angle * Math.PI / 180);
        var inverse = localTransform.GetInverse();
        // The buildable land is the parcel minus the surfaced roads, expressed in the local frame.
        var local = Polygonal(localTransform.Transform(Overlay(boundary, Polygonal(roads), SpatialFunction.Difference)));
        var localAccess = Polygonal(localTransform.Transform(Polygonal(accessRoads)));
        var env = local.EnvelopeInternal;
        // Prefers cells laid along long, nearly horizontal road edges; the full grid below is used
        // only when there are none.
        var cells = RoadFrontageCells(localAccess, options.Width, options.Depth, phase);
        if (cells.Count == 0)
        {
            var acc = localAccess.EnvelopeInternal;
            // The phase picks the starting corner of the access envelope: 0 is bottom-left, 1 is
            // bottom-right, 2 is top-left and 3 is top-right.
            var startX = phase % 2 == 0 ? acc.MinX : acc.MaxX;
            var startY = phase < 2 ? acc.MinY : acc.MaxY;
            // Preserve the accessible corridor's orientation. Snapping its first coordinate to the
            // parcel envelope would move the entrance and produce no plot for an angled access road.
            var originX = startX - Math.Ceiling((startX - env.MinX) / options.Width) * options.Width;
            var originY = startY - Math.Ceiling((startY - env.MinY) / options.Depth) * options.Depth;
            int columns = (int)Math.Ceiling((env.MaxX - originX) / options.Width), rows = (int)Math.Ceiling((env.MaxY - originY) / options.Depth);
            // Multiplied as long so that a very large grid cannot overflow before the limit check.
            if ((long)columns * rows > 50_000) throw new ArgumentException("This proposal exceeds 50,000 candidate cells. Increase the plot dimensions.", nameof(options));
            for (int row = 0; row < rows; row++) for (int col = 0; col < columns; col++)
            {
                var x = originX + col * options.Width; var y = originY + row * options.Depth;
                cells.Add(Factory.CreatePolygon(new[] { new NetTopologySuite.Geometries.Coordinate(x, y), new(x + options.Width, y), new(x + options.Width, y + options.Depth), new(x, y + options.Depth), new(x, y) }));
            }
        }
        // The same 50,000 cap also applies to road-fronting cells.
        if (cells.Count > 50_000) throw new ArgumentException("This proposal exceeds 50,000 road-fronting candidate plots. Increase the plot dimensions.", nameof(options));
        var accepted = new List<Polygon>(); var irregularFlags = new List<bool>();
        foreach (var cell in cells)
        {
            ct.ThrowIfCancellationRequested();
            // Clipping a cell to the buildable land can split it, so each piece is judged on its
            // own.
            foreach (var piece in Polygons(Polygonal(Overlay(cell, local, SpatialFunction.Intersection))))
            {
                // A piece counts as irregular once its area differs from width × depth by more
                // than 1e-6 m².
                var irregular = Math.Abs(piece.Area - options.Width * options.Depth) > 1e-6;
                // Cells are taken first come, first served. A piece is skipped if it is irregular
                // under MaximumRegularity, irregular without the Optimize policy, too small,
                // holed, invalid, or below 0.3 compactness. It is also skipped if it lacks
                // frontage when frontage is required, or overlaps an accepted plot by more than
                // 1e-7 m².
                if (irregular && options.Strategy == EstateStrategy.MaximumRegularity || irregular && options.Remainder != RemainderPolicy.Optimize ||
                    piece.Area < options.MinimumArea || piece.NumInteriorRings != 0 || !piece.IsValid || Compactness(piece) < .3 ||
                    (options.MustFaceRoad || !options.AllowInaccessible) && Frontage(piece, localAccess) + 1e-6 < options.MinimumFrontage ||
                    accepted.Any(existing => existing.Intersection(piece).Area > 1e-7)) continue;
                accepted.Add(piece); irregularFlags.Add(irregular);
            }
        }
        // An empty polygon stands in when no plot was accepted, so the difference below still
        // works.
        var usedUnion = accepted.Count == 0 ? Factory.CreatePolygon() : UnaryUnionOp.Union([.. accepted.Cast<Geometry>()]);
        var remainder = local.Difference(usedUnion);
        if (options.Remainder == RemainderPolicy.Distribute)
        {
            // Leftover pieces are handled largest first. Each piece is merged into the first plot
            // that shares at least the minimum frontage length of boundary with it and whose union
            // stays a single valid, hole-free polygon with compactness of at least 0.45. The break
            // limits each piece to one merge.
            foreach (var piece in Polygons(remainder).OrderByDescending(p => p.Area))
            for (int i = 0; i < accepted.Count; i++)
            {
                if (accepted[i].Boundary.Intersection(piece.Boundary).Length < options.MinimumFrontage) continue;
                if (accepted[i].Union(piece) is not Polygon merged || !merged.IsValid || merged.NumInteriorRings != 0 || Compactness(merged) < .45) continue;
                accepted[i] = merged; irregularFlags[i] = true; break;
            }
            // Recomputed because the merges changed the plots.
            usedUnion = accepted.Count == 0 ? Factory.CreatePolygon() : UnaryUnionOp.Union([.. accepted.Cast<Geometry>()]);
            remainder = local.Difference(usedUnion);
        }
        var plots = new List<EstatePlot>();
        for (int i = 0; i < accepted.Count; i++)
        {
            var global = (Polygon)inverse.Transform(accepted[i]);
            // Frontage is measured in the local frame; rotation and translation do not change
            // lengths.
            var frontage = Frontage(accepted[i], localAccess);
            // Plots are numbered from 1 in acceptance order, and each is flagged as accessible
            // when its frontage meets the minimum.
            plots.Add(new(i + 1, global.AsText(), global.Area, global.Length, frontage, irregularFlags[i], frontage + 1e-6 >= options.MinimumFrontage));
        }
        var plotUnion = plots.Count == 0 ? Factory.CreatePolygon() : UnaryUnionOp.Union([.. plots.Select(p => new WKTReader().Read(p.Wkt))]);
        // The remainder is recomputed in global coordinates from the final plots, using the
        // snapped overlay, so the accounting compares like with like.
        var oneRemainder = Polygonal(Overlay(Overlay(boundary, roads, SpatialFunction.Difference), plotUnion, SpatialFunction.Difference));
        var roadArea = roads.Intersection(boundary).Area;
        // Boundary area should equal roads plus plots plus remainder: 10,000 − 1,200 − 7,200 −
        // 1,600 gives 0.
        var areaDifference = boundary.Area - roadArea - plots.Sum(p => p.Area) - oneRemainder.Area;
        // The tolerance is 0.001 m², or 1e-7 of the boundary area for parcels larger than 10,000
        // m².
        var tolerance = Math.Max(.001, boundary.Area * 1e-7);
        // This exception is caught in Generate and Repartition, so an unbalanced layout is dropped
        // and the other phases and angles still run.
        if (Math.Abs(areaDifference) > tolerance || !oneRemainder.IsValid) throw new InvalidOperationException("Area accounting failed; the proposal was rejected.");
        // RoadsWkt holds the surfaced roads clipped to the boundary, while AccessRoadsWkt keeps
        // the unclipped access geometry.
        return new EstateLayout(
            crs, boundary.AsText(), roads.Intersection(boundary).AsText(), oneRemainder.AsText(),
            options,
            plots, boundary.Area, roadArea, oneRemainder.Area, areaDifference, angle) { AccessRoadsWkt = accessRoads.AsText() };
    }

    /// <summary>Repartitions only the selected region using the detected or adjusted road.</summary>
    public static EstateLayout Repartition(Polygon region, Geometry existingRoads, string crs, EstateOptions options) =>
        Enumerable.Range(0, 4).Select(phase => TryCandidate(region, existingRoads, crs, options, phase)).OfType<EstateLayout>().Where(c => c.Plots.Count > 0).ToList()
            .OrderByDescending(c => c.Plots.Sum(p => p.Area)).FirstOrDefault() ??
        throw new InvalidOperationException("No valid accessible subdivision fits the selected region.");

    private static EstateLayout? TryCandidate(Polygon region, Geometry existingRoads, string crs, EstateOptions options, int phase)
    {
        // The existing roads serve as both the surfaced and the access geometry, and no
        // cancellation token is passed.
        try { return Candidate(region, existingRoads, existingRoads, crs, options, options.OrientationDegrees, phase, default); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Flattens polygonal overlay results for deterministic accounting.</summary>
    public static IEnumerable<Polygon> Polygons(Geometry? geometry)
    {
        // NTS multi-polygons are geometry collections, so the recursion flattens them. Lines,
        // points, empty polygons and null produce nothing.
        if (geometry is Polygon p) { if (!p.IsEmpty) yield return p; }
        else if (geometry is GeometryCollection c)
            for (var i = 0; i < c.NumGeometries; i++)
                foreach (var item in Polygons(c.GetGeometryN(i))) yield return item;
    }

    /// <summary>
    /// Area divided by bounding-box area: 1 for an axis-aligned rectangle and 0.5 for a right
    /// triangle with axis-aligned legs.
    /// </summary>
    private static double Compactness(Polygon p) => p.Area / p.EnvelopeInternal.Area;
    /// <summary>
    /// The buffer covers the overlay's 1e-6 m grid, so a plot edge that lies exactly on the road
    /// edge counts as frontage despite rounding.
    /// </summary>
    private static double Frontage(Polygon p, Geometry roads) => p.Boundary.Intersection(roads.Buffer(1e-6)).Length;

    /// <summary>
    /// Scans the road outline for long, nearly horizontal edges, groups them into bands by height,
    /// and lays plot cells one depth above and below each band.
    /// </summary>
    private static List<Polygon> RoadFrontageCells(Geometry road, double width, double depth, int phase)
    {
        var cells = new List<Polygon>();
        // Create column phases on either side of the centreline too; for wide surveyed roads
        // this changes which adjacent back plots are catalogued and allows the optimiser to
        // find an accounted, road-fronting layout instead of an unnecessarily one-sided one.
        var offset = phase switch { 1 => width / 2, 2 => width / 3, 3 => width * 2 / 3, _ => 0 };
        var coords = road.Boundary.Coordinates;
        var bands = new Dictionary<long, (double Min, double Max, double Y)>();
        for (int i = 0; i + 1 < coords.Length; i++)
        {
            var a = coords[i]; var b = coords[i + 1];
            var dx = b.X - a.X; var dy = b.Y - a.Y;
            // Skips edges shorter than one plot width or steeper than 1 in 20.
            if (Math.Abs(dx) < width || Math.Abs(dx) < Math.Abs(dy) * 20) continue;
            var min = Math.Min(a.X, b.X); var max = Math.Max(a.X, b.X);
            var y = (a.Y + b.Y) / 2d;
            // Edges whose midpoints are at the same height to 1e-5 m join one band; the band keeps
            // the first edge's height.
            var key = (long)Math.Round(y * 1e5);
            if (bands.TryGetValue(key, out var existing)) bands[key] = (Math.Min(existing.Min, min), Math.Max(existing.Max, max), existing.Y);
            else bands[key] = (min, max, y);
        }
        foreach (var band in bands.Values)
        {
            var min = band.Min; var max = band.Max; var y = band.Y; var start = min + offset;
            // Moves the start back by whole widths so it is not past the band start; the check in
            // the loop then skips columns before the band. With min 0, max 50, width 15 and offset
            // 7.5, cells start at 7.5 and 22.5, and 37.5 is dropped because 52.5 exceeds 50.
            if (start > min + 1e-7) start -= Math.Ceiling((start - min) / width) * width;
            for (double x = start; x + width <= max + 1e-7; x += width)
                if (x >= min - 1e-7)
                {
                    cells.Add(Factory.CreatePolygon([
                        new(x, y), new(x + width, y), new(x + width, y + depth), new(x, y + depth), new(x, y)]));
                    cells.Add(Factory.CreatePolygon([
                        new(x, y), new(x, y - depth), new(x + width, y - depth), new(x + width, y), new(x, y)]));
                }
        }
        // Overlapping bands can produce identical cells, which are removed by comparing their WKT.
        return [.. cells.DistinctBy(c => c.AsText())];
    }

    private static double Score(EstateLayout layout, EstateStrategy strategy)
    {
        var area = layout.Plots.Sum(p => p.Area);
        var exact = layout.Plots.Count(p => !p.Irregular);
        var count = layout.Plots.Count;
        var reserved = layout.ReservedArea;
        // The large weights make the criteria strictly ranked. For example, under the default
        // strategy, 10 plots, 8 of them exact, 6,000 m² of plots, 800 m² of road and 200 m²
        // reserved give 108,579,000.
        return strategy switch
        {
            EstateStrategy.MaximumPlotCount => count * 1e9 + exact * 1e6 + area - layout.RoadArea,
            EstateStrategy.MinimumWastedLand => -reserved * 1e6 + area * 1e2 + count,
            EstateStrategy.MaximumRegularity => exact * 1e9 - (count - exact) * 1e7 + area - layout.RoadArea,
            _ => count * 1e7 + exact * 1e6 + area * 1e2 - layout.RoadArea * 25 - reserved * 5
        };
    }

    private static List<(Geometry Surfaced, Geometry Accessed)> BuildRoadNetworks(
        Polygon boundary, IReadOnlyList<LineString> sourceLines, Geometry suppliedCorridors, EstateOptions options, double angle)
    {
        // The supplied corridors are clipped to the parcel and repaired before use.
        var suppliedClipped = GeometryFixer.Fix(suppliedCorridors.Intersection(boundary));
        if (options.RoadMode != RoadLayoutMode.Automatic)
        {
            var surfaced = options.RoadKind == EstateRoadKind.ExistingExternal ? Factory.CreatePolygon() : suppliedClipped;
            // For an existing external road, no road area is deducted, and the unclipped corridors still define
            // frontage.
            var accessed = options.RoadKind == EstateRoadKind.ExistingExternal ? suppliedCorridors : suppliedClipped;
            // The access geometry must touch or overlap the parcel, within 1e-6 m.
            if (accessed.IsEmpty || accessed.Distance(boundary) > 1e-6) throw new ArgumentException("The road does not provide access to the parcel boundary.");
            return [(surfaced, accessed)];
        }
        var center = boundary.Centroid.Coordinate;
        var transform = AffineTransformation.TranslationInstance(-center.X, -center.Y); transform.Rotate(-angle * Math.PI / 180);
        var inverse = transform.GetInverse();
        var local = transform.Transform(boundary);
        var env = local.EnvelopeInternal;
        // Preserve the selected/alignment origin and grow street-to-street lots across both
        // local axes. This gives an internal road enough frontage on both sides
        // rather than arranging the complete depth on only one side.
        var closestSupplied = sourceLines.SelectMany(l => l.Coordinates).OrderBy(c => boundary.Boundary.Distance(Factory.CreatePoint(c))).First();
        // The anchor is that vertex if it lies on the boundary, otherwise its nearest point on the
        // boundary, expressed in the local frame.
        var anchor = transform.Transform(Factory.CreatePoint(boundary.Boundary.Distance(Factory.CreatePoint(closestSupplied)) <= 1e-6 ? closestSupplied : DistanceOp.NearestPoints(boundary.Boundary, Factory.CreatePoint(closestSupplied))[0])).Coordinate;
        var half = options.RoadWidth / 2 + options.RoadSetback;
        // The spacing between cross-streets is one plot depth, or two when plots are back-to-back,
        // plus the road width and both setbacks: 2 × 30 + 8 + 2 × 1 = 70.
        var pitch = (options.BackToBack ? 2 : 1) * options.Depth + options.RoadWidth + options.RoadSetback * 2;
        var candidates = new List<(Geometry Surfaced, Geometry Accessed)>();
        // The strategy decides which spine positions are tried and in what order.
        foreach (var phase in options.Strategy == EstateStrategy.MinimumWastedLand ? new[] { 1, 2, 0 } : options.Strategy == EstateStrategy.MaximumRegularity ? new[] { 1 } : new[] { 0, 1, 2 })
        {
            var lines = new List<LineString>();
            // Phase 1 puts the spine along the left edge, phase 2 along the right edge, and phase
            // 0 at the anchor. Math.Clamp throws ArgumentException when the local envelope is
            // narrower than twice the half-width.
            var x = phase switch { 2 => env.MaxX - half, 1 => env.MinX + half, _ => Math.Clamp(anchor.X, env.MinX + half, env.MaxX - half) };
            // The spine extends one road width beyond the envelope so its buffered end falls
            // outside the parcel.
            lines.Add(Factory.CreateLineString(new[] { new NetTopologySuite.Geometries.Coordinate(x, env.MinY - options.RoadWidth), new(x, env.MaxY + options.RoadWidth) }));
            var startY = Math.Clamp(anchor.Y, env.MinY, env.MaxY);
            // Cross-streets repeat every pitch above and below the anchor's height until they pass
            // the envelope by one pitch.
            for (var y = startY; y <= env.MaxY + pitch; y += pitch)
                lines.Add(Factory.CreateLineString(new[] { new NetTopologySuite.Geometries.Coordinate(env.MinX - options.RoadWidth, y), new(env.MaxX + options.RoadWidth, y) }));
            for (var y = startY - pitch; y >= env.MinY - pitch; y -= pitch)
                lines.Add(Factory.CreateLineString(new[] { new NetTopologySuite.Geometries.Coordinate(env.MinX - options.RoadWidth, y), new(env.MaxX + options.RoadWidth, y) }));
            // Do not subtract an existing surveyed road here. Corridor mode needs its supplied
            // geometry as the accounted road, and Detected mode should keep its detection response.
            var surfaced = UnaryUnionOp.Union([.. lines.Select(s => s.Buffer(half, 1))]).Intersection(local);
            var accessed = Polygonal(Overlay(Polygonal(inverse.Transform(surfaced)), boundary, SpatialFunction.Intersection));
            // Empty networks are skipped, so an angle can yield no candidates at all.
            if (!accessed.IsEmpty) candidates.Add((accessed, accessed));
        }
        return candidates;
    }

    private static Geometry Polygonal(Geometry? geometry)
    {
        // Repairs the geometry and keeps only its polygon parts; no parts gives an empty polygon,
        // and several are unioned into one geometry.
        var polygons = Polygons(GeometryFixer.Fix(geometry)).Cast<Geometry>().ToList();
        return polygons.Count switch { 0 => Factory.CreatePolygon(), 1 => polygons[0], _ => UnaryUnionOp.Union(polygons) };
    }

    /// <summary>
    /// Both inputs are repaired, then overlaid on a fixed grid with a scale of 1,000,000, which is
    /// 1e-6 m, so that edges shared between pieces snap together.
    /// </summary>
    private static Geometry Overlay(Geometry? a, Geometry? b, SpatialFunction operation) => OverlayNG.Overlay(GeometryFixer.Fix(a), GeometryFixer.Fix(b), operation, new NetTopologySuite.Geometries.PrecisionModel(1_000_000));
}
