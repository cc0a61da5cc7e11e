using DalveDex.Geometry;

namespace DalveDex.CAD;

/// <summary>
/// A control station: a coordinated point that ties the drawing to the real world. Distinct from
/// the ordinary <see cref="CadPoint"/> because it carries a control identity and a symbol.
/// </summary>
public sealed class CadControlPoint : CadEntity
{
    /// <summary>
    /// The id must be non-blank; the symbol style and label mode are stored as given and may be
    /// changed later through their setters.
    /// </summary>
    public CadControlPoint(string layerName, Coordinate position, string controlId,
        string symbolStyle = "Triangle", ControlLabelMode labelMode = ControlLabelMode.IdOnly)
        : base(layerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(controlId);
        Position = position;
        ControlId = controlId;
        SymbolStyle = symbolStyle;
        LabelMode = labelMode;
    }

    public Coordinate Position { get; private set; }

    /// <summary>The station's identity (e.g. "SSM 1").</summary>
    public string ControlId { get; private set; }

    /// <summary>The marker symbol.</summary>
    public string SymbolStyle { get; set; }

    public ControlLabelMode LabelMode { get; set; }

    public override string TypeName => "Control point";

    public void MoveTo(Coordinate position)
    {
        Position = position;
        // Clears the cached bounds so the next read of Bounds reflects the new position; the
        // drawing's spatial index still needs NotifyGeometryChanged.
        InvalidateBounds();
    }

    /// <summary>Changes the identity.</summary>
    public void Rename(string controlId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(controlId);
        ControlId = controlId;
    }

    /// <summary>
    /// Offset then MoveTo, so a translate invalidates bounds exactly as a direct move does.
    /// </summary>
    public override void Translate(double deltaEasting, double deltaNorthing) =>
        MoveTo(Position.Offset(deltaEasting, deltaNorthing));

    public override void Remap(Func<Coordinate, Coordinate> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        MoveTo(map(Position));
    }

    /// <summary>
    /// A degenerate box of zero size at the station; the drawing widens it before indexing.
    /// </summary>
    protected override BoundingBox ComputeBounds() => BoundingBox.FromCorners(Position, Position);

    /// <summary>
    /// Plain straight-line distance in the plan, so a pick tolerance is measured in drawing units.
    /// </summary>
    public override double DistanceTo(Coordinate point) =>
        double.Hypot(point.Easting - Position.Easting, point.Northing - Position.Northing);
}
