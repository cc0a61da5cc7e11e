// Stand-in for netDxf (not served by the package registry): the base of every drawing entity, the
// placement a block insert applies to its parts, and a holder for entity kinds this stand-in does not
// model (kept as read, so they are counted and written back unchanged).
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf.Entities;

/// <summary>Anything drawn: its layer, colour, linetype and lineweight.</summary>
public abstract class EntityObject
{
    private protected EntityObject(string codeName) => CodeName = codeName;

    /// <summary>The DXF entity name, e.g. LINE or LWPOLYLINE.</summary>
    public string CodeName { get; }

    public Layer Layer { get; set; } = Layer.Default;
    public AciColor Color { get; set; } = AciColor.ByLayer;
    public Linetype Linetype { get; set; } = Linetype.ByLayer;
    public Lineweight Lineweight { get; set; } = Lineweight.ByLayer;

    /// <summary>The layout the entity belongs to.</summary>
    internal string Owner { get; set; } = Layout.ModelSpaceName;

    /// <summary>A copy moved by a block insert; null where the kind cannot be moved.</summary>
    internal virtual EntityObject? Transformed(Placement placement) => null;

    private protected T WithCommon<T>(T copy) where T : EntityObject
    {
        copy.Layer = Layer;
        copy.Color = Color;
        copy.Linetype = Linetype;
        copy.Lineweight = Lineweight;
        return copy;
    }
}

/// <summary>An entity kind this stand-in reads but does not model; its group codes are kept as read.</summary>
internal sealed class UnknownEntity(string codeName, IReadOnlyList<(int Code, string Value)> codes) : EntityObject(codeName)
{
    public IReadOnlyList<(int Code, string Value)> Codes { get; } = codes;
}

/// <summary>
/// What a block insert does to its parts: subtract the block's base point, scale, rotate about the
/// origin, then move to the insertion point.
/// </summary>
internal sealed class Placement(Vector3 basePoint, Vector3 position, double scaleX, double scaleY, double scaleZ, double rotationDegrees)
{
    private readonly double cos = Math.Cos(rotationDegrees * Math.PI / 180.0);
    private readonly double sin = Math.Sin(rotationDegrees * Math.PI / 180.0);

    public double Scale => Math.Abs(scaleX);
    public bool Mirrored => scaleX * scaleY < 0;

    public Vector3 Apply(Vector3 v)
    {
        double x = (v.X - basePoint.X) * scaleX;
        double y = (v.Y - basePoint.Y) * scaleY;
        return new Vector3(
            position.X + (x * cos) - (y * sin),
            position.Y + (x * sin) + (y * cos),
            position.Z + ((v.Z - basePoint.Z) * scaleZ));
    }

    public Vector2 Apply(Vector2 v)
    {
        var moved = Apply(new Vector3(v.X, v.Y, basePoint.Z));
        return new Vector2(moved.X, moved.Y);
    }

    /// <summary>A direction (no base point, no move).</summary>
    public Vector2 Turn(Vector2 v)
    {
        double x = v.X * scaleX;
        double y = v.Y * scaleY;
        return new Vector2((x * cos) - (y * sin), (x * sin) + (y * cos));
    }

    /// <summary>An angle in degrees measured in the block, as measured in the drawing.</summary>
    public double Angle(double degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        var direction = Turn(new Vector2(Math.Cos(radians), Math.Sin(radians)));
        return Normalise(Math.Atan2(direction.Y, direction.X) * 180.0 / Math.PI);
    }

    public static double Normalise(double degrees) => ((degrees % 360) + 360) % 360;
}
