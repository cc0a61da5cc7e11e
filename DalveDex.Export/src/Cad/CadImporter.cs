/*
 * Converts parsed CAD file content into the toolkit's drawing entities and adds them to a drawing.
 * Build keeps only entities on requested layers, maps each vertex through Map, and picks a point,
 * text, polygon or polyline entity from the entity's kind and vertex count. Apply runs Build,
 * creates any missing prefixed layers, and then adds the entities. LayerName is the shared rule
 * for naming those layers.
 */
using DalveDex.CAD;
using DalveDex.Geometry;

namespace DalveDex.Export.Cad;

/// <summary>Turns parsed drawings into the toolkit's own CAD entities.</summary>
public static class CadImporter
{
    /// <summary>
    /// Scale to metres first, then apply the optional transform, then shift by the offsets; for
    /// example with 0.3048 m per unit and offset 1000, an easting of 100 becomes 1030.48.
    /// </summary>
    public static Coordinate Map(Coordinate c, CadImportOptions o)
    {
        ArgumentNullException.ThrowIfNull(o);
        var metres = new Coordinate(c.Easting * o.MetresPerUnit, c.Northing * o.MetresPerUnit);
        var grid = o.Transform is null ? metres : o.Transform.Invoke(metres);
        return new Coordinate(grid.Easting + o.OffsetEasting, grid.Northing + o.OffsetNorthing);
    }

    public static IReadOnlyList<CadEntity> Build(CadFileContent content, CadImportOptions o)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(o);

        // Layer matching ignores case, so "walls" selects entities on "Walls"; an empty Layers set
        // selects nothing.
        var wanted = new HashSet<string>(o.Layers, StringComparer.OrdinalIgnoreCase);
        var built  = new List<CadEntity>();
        foreach (var e in content.Entities)
        {
            if (!wanted.Contains(e.Layer)) continue;
            var layer = LayerName(o.LayerPrefix, e.Layer);
            var pts   = e.Vertices.Select(c => Map(c, o)).ToList();
            CadEntity? entity = e.Kind switch
            {
                ImportedCadKind.Point                    => new CadPoint(layer, pts[0]),
                ImportedCadKind.Text                     => new CadText(layer, pts[0], e.Text ?? string.Empty, rotationRadians: e.RotationRadians),
                ImportedCadKind.Polygon when pts.Count >= 3 => new CadPolygon(layer, pts),
                _                                        => pts.Count >= 2 ? new CadPolyline(layer, pts) : null,
            };
            if (entity is not null) built.Add(entity);
        }
        return built;
    }

    /// <summary>Add the supported geometry to a drawing, creating any layers it lacks.</summary>
    public static CadImportSummary Apply(CadDrawing drawing, CadFileContent content, CadImportOptions o)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        var built = Build(content, o);

        var created = new List<string>();
        // Build runs first, so null content or options throw before the drawing changes; layers
        // are created before AddRange, so every entity's layer exists by then.
        foreach (var name in built.Select(b => b.LayerName).Distinct(StringComparer.Ordinal))
        {
            if (drawing.HasLayer(name)) continue;
            drawing.AddLayer(new CadLayer(name));
            created.Add(name);
        }
        drawing.AddRange(built);
        return new CadImportSummary(built.Count, created, built);
    }

    /// <summary>
    /// With prefix "CAD-", "  Walls " gives "CAD-Walls" and a blank name gives "CAD-0"; a null
    /// prefix adds nothing.
    /// </summary>
    public static string LayerName(string prefix, string cadLayer)
        => (prefix ?? string.Empty) + (string.IsNullOrWhiteSpace(cadLayer) ? "0" : cadLayer.Trim());
}
