/*
 * Holds a drawn tie line between two points, along with the two station ids it links and a
 * station-to-station flag. Moving or remapping replaces both ends through one path that clears the
 * cached bounds, so the next Bounds read is rebuilt from the new ends. Picking distance is the
 * distance to the segment.
 */
using DalveDex.Geometry;

namespace DalveDex.CAD;

/// <summary>
/// A displayed tie line between two control stations.
/// </summary>
public sealed class CadControlConnection : CadEntity
{
    public CadControlConnection(string layerName, Coordinate from, Coordinate to,
        string fromId, string toId, bool isStationToStation = false)
        : base(layerName)
    {
        From = from;
        To = to;
        FromId = fromId;
        ToId = toId;
        IsStationToStation = isStationToStation;
    }

    public Coordinate From { get; private set; }

    public Coordinate To { get; private set; }

    public string FromId { get; }

    public string ToId { get; }

    public bool IsStationToStation { get; }

    public override string TypeName => "Control connection";

    public override void Translate(double deltaEasting, double deltaNorthing)
    {
        From = From.Offset(deltaEasting, deltaNorthing);
        To = To.Offset(deltaEasting, deltaNorthing);
        // Without this, Bounds would keep describing the old ends until some other change cleared
        // the cache.
        InvalidateBounds();
    }

    public override void Remap(Func<Coordinate, Coordinate> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        // Both ends are mapped first and then passed to Reshape, so the bounds are cleared in one
        // place.
        Reshape(map(From), map(To));
    }

    /// <summary>Moves the connection's drawn ends.</summary>
    public void Reshape(Coordinate from, Coordinate to)
    {
        From = from;
        To = to;
        InvalidateBounds();
    }

    protected override BoundingBox ComputeBounds() => BoundingBox.FromCorners(From, To);

    public override double DistanceTo(Coordinate point) =>
        DistanceToSegment(point, From, To);
}
