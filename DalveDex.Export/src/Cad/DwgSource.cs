/*
 * Reads DWG files, and the DXF files that netDxf cannot load, through ACadSharp, then converts
 * model-space entities into imported records. Read and ReadDxf differ only in the reader they use;
 * both pass the parsed document to From. From takes a unit factor, a unit name and a curve
 * tolerance from the header's insertion units, then feeds each entity to Add. Add keeps only X and
 * Y, leaves coordinates in drawing units, and turns curves into point lists using that tolerance.
 * It expands block references recursively and counts each entity it cannot use by object name.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;

namespace DalveDex.Export.Cad;

/// <summary>DWG and DXF reading through ACadSharp.</summary>
internal static class DwgSource
{
    public static CadFileContent Read(string path)
    {
        using var stream = CadFileReader.OpenShared(path);
        using var dwg = new DwgReader(stream);
        return From(dwg.Read(), path, CadFileFormat.Dwg);
    }

    public static CadFileContent ReadDxf(string path)
    {
        using var stream = CadFileReader.OpenShared(path);
        using var dxf = new DxfReader(stream);
        return From(dxf.Read(), path, CadFileFormat.Dxf);
    }

    private static CadFileContent From(CadDocument doc, string path, CadFileFormat format)
    {
        // The factor and unit name are stored in the result, and the tolerance derived from the
        // factor sets how finely arcs and bulges are split into points.
        var (factor, unitName) = CadFileReader.Units((int)doc.Header.InsUnits);
        double tol = CadFileReader.Tolerance(factor);
        var entities = new List<ImportedCadEntity>();
        var skipped  = new Dictionary<string, int>(StringComparer.Ordinal);

        // Only model-space entities are read; block contents are reached only through Insert
        // entities found here.
        foreach (var e in doc.ModelSpace.Entities)
            Add(e, entities, skipped, tol, depth: 0);

        return new CadFileContent(path, format,
            doc.Header.Version.ToString(), unitName, factor, entities, skipped);
    }

    private static Geometry.Coordinate C(CSMath.XYZ v) => new(v.X, v.Y);
    private static Geometry.Coordinate C(CSMath.XY v)  => new(v.X, v.Y);

    private static void Add(Entity e, List<ImportedCadEntity> into, Dictionary<string, int> skipped,
                            double tol, int depth)
    {
        // An entity without a layer goes on layer "0", which matches the name LayerName gives to a
        // blank layer.
        var layer = e.Layer?.Name ?? "0";
        switch (e)
        {
            case Line ln:
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Polyline,
                    [C(ln.StartPoint), C(ln.EndPoint)], null, 0, "LINE"));
                break;

            // A single-vertex polyline fails this guard and is counted as skipped by the default
            // arm.
            case LwPolyline lw when lw.Vertices.Count > 1:
            {
                // The first vertex is added once, and each segment then appends the points Bulge
                // returns for it. A closed shape has one more segment, from the last vertex back
                // to the first, which is why the index wraps with the modulo.
                var pts = new List<Geometry.Coordinate> { C(lw.Vertices[0].Location) };
                int segs = lw.IsClosed ? lw.Vertices.Count : lw.Vertices.Count - 1;
                for (int i = 0; i < segs; i++)
                {
                    var v = lw.Vertices[i];
                    var next = lw.Vertices[(i + 1) % lw.Vertices.Count];
                    pts.AddRange(CadFileReader.Bulge(C(v.Location), C(next.Location), v.Bulge, tol));
                }
                // The closing segment ends back on the first vertex, so that repeated point is
                // dropped and the polygon is left open-ended.
                if (lw.IsClosed) pts.RemoveAt(pts.Count - 1);
                into.Add(new ImportedCadEntity(layer, lw.IsClosed ? ImportedCadKind.Polygon : ImportedCadKind.Polyline,
                    pts, null, 0, "LWPOLYLINE"));
                break;
            }

            case Polyline2D p2 when p2.Vertices.Count > 1:
            {
                var vs = p2.Vertices.ToList();
                var pts = new List<Geometry.Coordinate> { C(vs[0].Location) };
                int segs = p2.IsClosed ? vs.Count : vs.Count - 1;
                for (int i = 0; i < segs; i++)
                    pts.AddRange(CadFileReader.Bulge(C(vs[i].Location), C(vs[(i + 1) % vs.Count].Location), vs[i].Bulge, tol));
                if (p2.IsClosed) pts.RemoveAt(pts.Count - 1);
                into.Add(new ImportedCadEntity(layer, p2.IsClosed ? ImportedCadKind.Polygon : ImportedCadKind.Polyline,
                    pts, null, 0, "POLYLINE"));
                break;
            }

            // Vertices are used as they are, with no bulge arcs.
            case Polyline3D p3 when p3.Vertices.Count > 1:
                into.Add(new ImportedCadEntity(layer,
                    p3.IsClosed ? ImportedCadKind.Polygon : ImportedCadKind.Polyline,
                    p3.Vertices.Select(x => C(x.Location)).ToList(), null, 0, "POLYLINE"));
                break;

            // The arc angles are passed to CadFileReader.Arc unchanged, with no degree conversion.
            case Arc arc:
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Polyline,
                    CadFileReader.Arc(arc.Center.X, arc.Center.Y, arc.Radius,
                                      arc.StartAngle, arc.EndAngle, tol), null, 0, "ARC"));
                break;

            case Circle circle:
            {
                var ring = CadFileReader.Arc(circle.Center.X, circle.Center.Y, circle.Radius,
                                             0, 2.0 * Math.PI, tol);
                // A sweep from 0 to 2π ends where it starts, so the last point duplicates the
                // first and is removed.
                ring.RemoveAt(ring.Count - 1);
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Polygon, ring, null, 0, "CIRCLE"));
                break;
            }

            case Ellipse el:
            {
                // A full ellipse whose axis ratio is within 1e-9 of 1 is really a circle. Its
                // radius is the length of the major-axis end point vector, and it is recorded
                // under the name "CIRCLE".
                if (el.IsFullEllipse && Math.Abs(el.RadiusRatio - 1) < 1e-9)
                {
                    double r = Math.Sqrt(el.MajorAxisEndPoint.X * el.MajorAxisEndPoint.X
                                       + el.MajorAxisEndPoint.Y * el.MajorAxisEndPoint.Y);
                    var ring = CadFileReader.Arc(el.Center.X, el.Center.Y, r, 0, 2.0 * Math.PI, tol);
                    ring.RemoveAt(ring.Count - 1);
                    into.Add(new ImportedCadEntity(layer, ImportedCadKind.Polygon, ring, null, 0, "CIRCLE"));
                    break;
                }
                // The point count comes from the tolerance and is kept between 16 and 4096, so
                // very small or very large ellipses still get a usable outline.
                int segs = Math.Clamp(CadFileReader.Segments(el.MajorAxis / 2, 2.0 * Math.PI, tol), 16, 4096);
                into.Add(new ImportedCadEntity(layer,
                    el.IsFullEllipse ? ImportedCadKind.Polygon : ImportedCadKind.Polyline,
                    el.PolygonalVertexes(segs).Select(C).ToList(), null, 0, "ELLIPSE"));
                break;
            }

            case ACadSharp.Entities.Point pt:
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Point, [C(pt.Location)], null, 0, "POINT"));
                break;

            // Text that is empty or only whitespace fails this guard and is counted as skipped.
            case TextEntity txt when !string.IsNullOrWhiteSpace(txt.Value):
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Text,
                    [C(txt.InsertPoint)], CadFileReader.PlainText(txt.Value), txt.Rotation, "TEXT"));
                break;

            case MText mt when !string.IsNullOrWhiteSpace(mt.Value):
                into.Add(new ImportedCadEntity(layer, ImportedCadKind.Text,
                    [C(mt.InsertPoint)], CadFileReader.PlainText(mt.Value), mt.Rotation, "MTEXT"));
                break;

            // Block references are exploded and their entities added recursively. Once depth
            // reaches 16 an Insert fails this guard, so a deeper or self-nesting block is counted
            // as skipped instead of recursing further.
            case Insert ins when depth < 16:
                foreach (var nested in ins.Explode())
                    Add(nested, into, skipped, tol, depth + 1);
                break;

            default:
                // Counts are kept per object name, so three unsupported entities of one type give
                // a single entry of 3.
                skipped[e.ObjectName] = skipped.GetValueOrDefault(e.ObjectName) + 1;
                break;
        }
    }
}
