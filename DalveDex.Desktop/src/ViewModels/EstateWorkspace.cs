/*
 * Holds the estate layout currently being edited, together with undo and redo stacks of earlier
 * layouts. Delete, Merge, Split, Regenerate and OffsetSharedBoundary each build a full list of
 * plot shapes as WKT text and pass it to Replace. Replace checks every shape against the layout's
 * boundary, roads and options, then makes sure all area is accounted for. Only then does it hand
 * the new layout to Propose, which makes it current. Every public operation first demands the
 * EstateLayout licence feature, and every edit throws InvalidOperationException without changing
 * Layout when a check fails.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveDex.CAD.Estate;
using DalveDex.Cloud;
using DalveDex.Recognition;
using NetTopologySuite.Geometries;
using Microsoft.Win32;

namespace DalveDex.Desktop.ViewModels;

/// Edit session with undo and redo. Every geometric edit validates a complete proposal and only replaces the layout after
/// every invariant passes.
public sealed class EstateWorkspace
{
    /// <summary>
    /// Each stack holds whole immutable layout snapshots, so undoing an edit is just swapping which
    /// snapshot is current.
    /// </summary>
    readonly Stack<EstateLayout> undo = new(), redo = new();
    public EstateLayout? Layout { get; private set; }
    /// <summary>
    /// A restored layout starts with empty history, so the first Undo does nothing.
    /// </summary>
    public EstateWorkspace(EstateLayout? saved = null) => Layout = saved;
    public void Clear() { DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout); Layout = null; undo.Clear(); redo.Clear(); }
    /// <summary>
    /// Any new proposal drops the redo history, because that history branched from an older state.
    /// </summary>
    public void Propose(EstateLayout layout) { DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout); if (Layout is { } old) undo.Push(old); redo.Clear(); Layout = layout; }
    /// <summary>
    /// The removed plots' area becomes part of the reserved remainder that Replace recomputes.
    /// </summary>
    public void Delete(IReadOnlyList<int> numbers) => Replace(Layout!.Plots.Where(p => !numbers.Contains(p.Number)).Select(p => p.Wkt));
    public void Merge(IReadOnlyList<int> numbers)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
        if (Layout is null || numbers.Count < 2) throw new InvalidOperationException("Select two or more adjacent plots.");
        var reader = new NetTopologySuite.IO.WKTReader();
        // The selected plots may share edges or only touch at corners; the union shows whether
        // they form one piece.
        var union = NetTopologySuite.Operation.Union.UnaryUnionOp.Union(Layout.Plots.Where(p => numbers.Contains(p.Number)).Select(p => reader.Read(p.Wkt)).ToList());
        // A MultiPolygon (plots not adjacent) or a polygon with a hole (plots enclosing a gap) is
        // rejected.
        if (union is not Polygon merged || !union.IsValid || merged.NumInteriorRings != 0) throw new InvalidOperationException("Only adjacent plots forming one valid polygon can be merged.");
        Replace(Layout.Plots.Where(p => !numbers.Contains(p.Number)).Select(p => p.Wkt).Append(union.AsText()));
    }
    public void Split(IReadOnlyList<int> numbers, bool vertical)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
        if (Layout is null || numbers.Count == 0) throw new InvalidOperationException("Select a plot to split.");
        var reader = new NetTopologySuite.IO.WKTReader(); var result = new List<string>();
        foreach (var p in Layout.Plots) if (!numbers.Contains(p.Number)) result.Add(p.Wkt); else
        {
            // m is the midpoint of the bounding box, not the centroid. For an envelope with x from
            // 0 to 10 and vertical true, m = 5.
            var g = reader.Read(p.Wkt); var e = g.EnvelopeInternal; var factory = g.Factory; double m = vertical ? (e.MinX+e.MaxX)/2 : (e.MinY+e.MaxY)/2;
            // The one-unit margin makes the cut box fully cover the first half. In that example it
            // spans x from -1 to 5, so a is the left half and b is the rest.
            var cut = vertical ? new Envelope(e.MinX-1,m,e.MinY-1,e.MaxY+1) : new Envelope(e.MinX-1,e.MaxX+1,e.MinY-1,m);
            var a = g.Intersection(factory.ToGeometry(cut)); var b = g.Difference(a);
            // A concave plot can fall into several pieces along the midline, which gives a
            // MultiPolygon here.
            if (a is not Polygon || b is not Polygon) throw new InvalidOperationException("This cut creates disconnected pieces; choose another direction.");
            result.Add(a.AsText()); result.Add(b.AsText());
        }
        Replace(result);
    }
    void Replace(IEnumerable<string> shapes)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
        var current = Layout ?? throw new InvalidOperationException("Generate a layout first.");
        var reader = new NetTopologySuite.IO.WKTReader(); var boundary = reader.Read(current.BoundaryWkt); var roads = reader.Read(current.RoadsWkt);
        // The Cast throws InvalidCastException if any shape parses as something other than a
        // single polygon.
        var values = shapes.Select(s => reader.Read(s)).Cast<Polygon>().ToList();
        // New plots are numbered from one above the highest existing number. With plots 3 and 7,
        // new plots get 8, 9 and so on, so numbers are never reused within one layout.
        var next = new List<EstatePlot>(); int n = current.Plots.Count == 0 ? 1 : current.Plots.Max(p => p.Number) + 1;
        for (var i = 0; i < values.Count; i++)
        {
            // The 1e-6 road buffer (the overlay's grid) lets an edge lying exactly on a road count
            // as frontage even when rounding leaves the two a little apart. The 1e-6 slack on the
            // next line does the same for the minimum frontage test.
            var p = values[i]; double frontage = p.Boundary.Intersection(roads.Buffer(1e-6)).Length;
            bool access = frontage + 1e-6 >= current.Options.MinimumFrontage;
            if (!p.IsValid || p.Area < current.Options.MinimumArea || p.NumInteriorRings > 0 || p.Difference(boundary).Area > current.AreaTolerance || p.Intersection(roads).Area > current.AreaTolerance || (!access && !current.Options.AllowInaccessible))
                throw new InvalidOperationException("The edit violates geometry, minimum area, road frontage, or parent-boundary constraints.");
            // A plot whose WKT text is unchanged keeps its existing record and number. Any shape
            // that is rebuilt but printed differently counts as new.
            var old = current.Plots.FirstOrDefault(old => old.Wkt == p.AsText());
            next.Add(old ?? new EstatePlot(n++, p.AsText(), p.Area, p.Length, frontage, true, access));
        }
        var union = values.Count == 0 ? boundary.Factory.CreatePolygon() : NetTopologySuite.Operation.Union.UnaryUnionOp.Union(values.Cast<NetTopologySuite.Geometries.Geometry>().ToList());
        // Overlap shows up as the sum of the plot areas exceeding the area of their union.
        if (values.Sum(p => p.Area) - union.Area > current.AreaTolerance) throw new InvalidOperationException("The edit creates overlapping plots.");
        // If all pieces line up, diff is close to zero. For example, boundary 1000, roads 100,
        // plots 850 and remainder 50 give 0.
        var remainder = boundary.Difference(roads).Difference(union); double diff = boundary.Area - roads.Area - union.Area - remainder.Area;
        if (!remainder.IsValid || Math.Abs(diff) > current.AreaTolerance) throw new InvalidOperationException("Area reconciliation failed.");
        // Options, Crs and the other fields carry over unchanged through the with expression.
        Propose(current with { Plots = next, ReservedWkt = remainder.AsText(), ReservedArea = remainder.Area, AreaDifference = diff });
    }
    public void Regenerate(IReadOnlyList<int> numbers, EstateOptions options)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
        var current = Layout ?? throw new InvalidOperationException("Generate a proposal first.");
        if (numbers.Count == 0) throw new InvalidOperationException("Select the plots to regenerate.");
        var reader = new NetTopologySuite.IO.WKTReader();
        // Plots that don't form one connected polygon give a MultiPolygon, so the as cast yields
        // null and the method throws.
        var region = NetTopologySuite.Operation.Union.UnaryUnionOp.Union(current.Plots.Where(p => numbers.Contains(p.Number)).Select(p => reader.Read(p.Wkt)).ToList()) as Polygon ?? throw new InvalidOperationException("Select one connected region.");
        // The options passed here drive only the repartition. Replace still validates the result
        // against the options stored in the current layout.
        var replacement = EstateGenerator.Repartition(region, reader.Read(current.RoadsWkt), current.Crs, options);
        Replace(current.Plots.Where(p => !numbers.Contains(p.Number)).Select(p => p.Wkt).Concat(replacement.Plots.Select(p => p.Wkt)));
    }
    /// Shifts the unambiguous shared line of exactly two selected plots along its unique normal.
    public void OffsetSharedBoundary(IReadOnlyList<int> numbers, double metres)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
        var current = Layout ?? throw new InvalidOperationException("Generate a proposal first.");
        if (numbers.Count != 2 || !double.IsFinite(metres)) throw new ArgumentException("Select exactly two adjacent plots and a finite offset.", nameof(numbers));
        var reader = new NetTopologySuite.IO.WKTReader();
        var polygons = current.Plots.Where(p => numbers.Contains(p.Number)).Select(p => (Polygon)reader.Read(p.Wkt)).ToArray();
        // Intersecting the two boundaries gives the common edge as linework.
        var shared = polygons[0].Boundary.Intersection(polygons[1].Boundary);
        var coords = shared.Coordinates;
        if (coords.Length < 2 || shared.Length < .01) throw new InvalidOperationException("Those plots have no shared boundary.");
        // The two coordinates farthest apart are taken as the ends of the shared segment, and u is
        // the unit vector from a to b.
        var a = coords[0]; var b = coords.MaxBy(p => p.Distance(a)); double length = a.Distance(b);
        double ux = (b.X-a.X)/length, uy = (b.Y-a.Y)/length;
        // The cross product with u gives each coordinate's perpendicular distance from line a–b.
        // Anything over 1e-6 means the edge bends.
        if (coords.Any(p => Math.Abs((p.X-a.X)*uy - (p.Y-a.Y)*ux) > 1e-6)) throw new InvalidOperationException("Only straight shared boundaries can be offset numerically.");
        var combined = polygons[0].Union(polygons[1]);
        // The cut polygon's length along the line and its depth across it both extend well past
        // the combined plots, so it works as a half-plane.
        double segment = Math.Max(combined.EnvelopeInternal.Width, combined.EnvelopeInternal.Height)*4 + Math.Abs(metres);
        // n is u turned 90° counter-clockwise.
        double nx = -uy, ny = ux;
        Coordinate At(double along, double across) => new(a.X+ux*along+nx*across, a.Y+uy*along+ny*across);
        // Covers everything at least metres along n from the shared line. With a=(0,0), b=(0,10)
        // and metres=2, n=(-1,0) and the new line is x = -2; a negative value moves it the other
        // way.
        var cut = combined.Factory.CreatePolygon([At(-segment, metres), At(segment, metres), At(segment, metres+segment), At(-segment, metres+segment), At(-segment, metres)]);
        // first is the side beyond the new line and second is everything else. Both get new
        // numbers unless their WKT text happens to match an existing plot.
        var first = combined.Intersection(cut); var second = combined.Difference(first);
        if (first is not Polygon || second is not Polygon) throw new InvalidOperationException("This offset produces empty or disconnected plots.");
        Replace(current.Plots.Where(p => !numbers.Contains(p.Number)).Select(p => p.Wkt).Append(first.AsText()).Append(second.AsText()));
    }
    /// <summary>
    /// Undo and Redo do nothing when no layout exists or their stack is empty. Each moves the
    /// current layout onto the opposite stack.
    /// </summary>
    public void Undo() { DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout); if (Layout is not null && undo.TryPop(out var old)) { redo.Push(Layout); Layout = old; } }
    public void Redo() { DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout); if (Layout is not null && redo.TryPop(out var next)) { undo.Push(Layout); Layout = next; } }
}
