/*
 * Reads DXF files through netDxf and turns their entities into imported records, handing files
 * netDxf will not load to DwgSource.ReadDxf. Once loaded, it takes the unit factor, unit name and
 * curve tolerance from the drawing variables and walks every entity with Add. Add mirrors the
 * ACadSharp path: lines, polylines, arcs, circles, ellipses, points and text become coordinate
 * lists in drawing units, block references are expanded recursively, and everything else is
 * counted by code name. netDxf's angles are in degrees and are converted to radians here.
 */
using netDxf;
using netDxf.Entities;

namespace DalveDex.Export.Cad;

/// <summary>
/// DXF reading through netDxf. Files whose version netDxf does not support
/// are read through DwgSource instead.
/// </summary>
internal static class DxfSource
{
    private const double Deg2Rad = Math.PI / 180.0;

    public static CadFileContent Read(string path)
    {
        DxfDocument doc;
        try
        {
            // The stream's using is scoped to the try, so the file is closed before the fallback
            // opens it again.
            using var stream = CadFileReader.OpenShared(path);
            doc = DxfDocument.Load(stream);
        }
        catch (netDxf.IO.DxfVersionNotSupportedException)
        {
            doc = null!;
        }
        // A null document, whether set by the catch or returned by Load, sends the file to the
        // ACadSharp reader.
        if (doc is null)
            return DwgSource.ReadDxf(path);

        var (factor, unitName) = CadFileReader.Units((int)doc.DrawingVariables.InsUnits);
        double tol = CadFileReader.Tolerance(factor);
        var entities = new List<ImportedCadEntity>();
        var skipped  = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var e in doc.Entities.All)
            Add(e, entities, skipped, tol, depth: 0);

        return new CadFileContent(path, CadFileFormat.Dxf,
            doc.DrawingVariables.AcadVer.ToString(), unitName, factor, entities, skipped);
    }

    private static Geometry.Coordinate C(Vector3 v) => new(v.X, v.Y);
    private static Geometry.Coordinate C(Vector2 v) => new(v.X, v.Y);

    private static void Add(EntityObject e, List<ImportedCadEntity> into,
                            Dictionary<string, int> skipped, double tol, int depth)
    {
        // An entity without a layer goes on layer "0".
        var layer = e.Layer?.Name ?? "0";
        switch (e)
        {
            case Line ln:
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Polyline,
                    [C(ln.StartPoint), C(ln.EndPoint)], null, 0, "LINE"));
                break;

            // Each bulge segment adds its points after the first vertex; a closed shape adds the
            // wrap-around segment and then drops the final point, which repeats the first vertex.
            case Polyline2D p2 when p2.Vertexes.Count > 1:
            {
                var pts = new List<Geometry.Coordinate> { C(p2.Vertexes[0].Position) };
                int segs = p2.IsClosed ? p2.Vertexes.Count : p2.Vertexes.Count - 1;
                for (int i = 0; i < segs; i++)
                {
                    var v    = p2.Vertexes[i];
                    var next = p2.Vertexes[(i + 1) % p2.Vertexes.Count];
                    pts.AddRange(CadFileReader.Bulge(C(v.Position), C(next.Position), v.Bulge, tol));
                }
                if (p2.IsClosed) pts.RemoveAt(pts.Count - 1);
                into.Add(new ImportedCadEntity(layer, p2.IsClosed ? ImportedCadKind.Polygon : ImportedCadKind.Polyline,
                    pts, null, 0, "LWPOLYLINE"));
                break;
            }

            // Vertices become straight segments with no bulge arcs.
            case Polyline3D p3 when p3.Vertexes.Count > 1:
                into.Add(new ImportedCadEntity(layer,
                    p3.IsClosed ? ImportedCadKind.Polygon : ImportedCadKind.Polyline,
                    p3.Vertexes.Select(C).ToList(), null, 0, "POLYLINE"));
                break;

            case Arc arc:
                // For example, a start angle of 90 becomes π/2 radians.
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Polyline,
                    CadFileReader.Arc(arc.Center.X, arc.Center.Y, arc.Radius,
                                      arc.StartAngle * Deg2Rad, arc.EndAngle * Deg2Rad, tol), null, 0, "ARC"));
                break;

            case Circle circle:
            {
                var ring = CadFileReader.Arc(circle.Center.X, circle.Center.Y, circle.Radius,
                                             0, 2.0 * Math.PI, tol);
                // The full sweep repeats its first point at the end, so the ring drops it.
                ring.RemoveAt(ring.Count - 1);
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Polygon, ring, null, 0, "CIRCLE"));
                break;
            }

            case Ellipse el:
            {
                // The point count depends on half the major axis and the tolerance, kept between
                // 16 and 4096.
                int segs = Math.Clamp(CadFileReader.Segments(el.MajorAxis / 2, 2.0 * Math.PI, tol), 16, 4096);
                // The points come relative to the centre, so the centre is added back.
                var ring = el.PolygonalVertexes(segs).Select(v => C(new Vector2(v.X + el.Center.X, v.Y + el.Center.Y))).ToList();
                into.Add(new ImportedCadEntity(layer,
                    el.IsFullEllipse ? ImportedCadKind.Polygon : ImportedCadKind.Polyline, ring, null, 0, "ELLIPSE"));
                break;
            }

            case netDxf.Entities.Point pt:
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Point, [C(pt.Position)], null, 0, "POINT"));
                break;

            // Rotation is converted to radians here, so both readers store text rotation the same
            // way.
            case netDxf.Entities.Text txt when !string.IsNullOrWhiteSpace(txt.Value):
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Text, [C(txt.Position)],
                    CadFileReader.PlainText(txt.Value), txt.Rotation * Deg2Rad, "TEXT"));
                break;

            case MText mt when !string.IsNullOrWhiteSpace(mt.Value):
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Text, [C(mt.Position)],
                    CadFileReader.PlainText(mt.Value), mt.Rotation * Deg2Rad, "MTEXT"));
                break;

            // Block references are exploded recursively; from depth 16 onward an Insert goes to
            // the default arm and is counted as skipped.
            case Insert ins when depth < 16:
                foreach (var nested in ins.Explode())
                    Add(nested, into, skipped, tol, depth + 1);
                break;

            default:
                // Skipped entities are counted by their DXF code name.
                var name = e.CodeName;
                skipped[name] = skipped.GetValueOrDefault(name) + 1;
                break;
        }
    }
}
