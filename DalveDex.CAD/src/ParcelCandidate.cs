/*
 * Immutable record for one detected closed parcel: its vertex ring, area, perimeter, bounds,
 * numbered boundary points and the label found inside it, if any. Summary joins these into one
 * display line.
 */
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.CAD;

public sealed record ParcelCandidate(
    string Name,
    string LayerName,
    IReadOnlyList<Coordinate> Vertices,
    Area Area,
    Distance Perimeter,
    BoundingBox Bounds,
    IReadOnlyList<SurveyPoint> Points,
    string? SuggestedLabel = null)
{
    public int VertexCount => Vertices.Count;

    public string Summary => $"{Name}  ·  {Area.SquareMetres:N2} m² ({Area.Hectares:N4} ha)  ·  Perimeter: {Perimeter.Metres:N2} m  ·  {VertexCount} corners  ·  Layer: {LayerName}";

    /// <summary>
    /// Builds fresh points from Vertices, ignoring the current Points. For example, prefix "B" with
    /// startIndex 10 gives B10, B11 and so on. It returns a copy in which only Points changes.
    /// </summary>
    public ParcelCandidate WithPointPrefix(string prefix = "P", int startIndex = 1)
    {
        var pts = new List<SurveyPoint>();
        for (var i = 0; i < Vertices.Count; i++)
        {
            var id = $"{prefix}{startIndex + i}";
            pts.Add(new SurveyPoint(id, Vertices[i], SurveyPointKind.Boundary, Name));
        }
        return this with { Points = pts };
    }
}
