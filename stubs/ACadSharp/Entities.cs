// Stand-in for ACadSharp (not served by the package registry): the entities ACadSharp's callers
// read, made from the netDxf stand-in's entities; angles here are radians.
using ACadSharp.Tables;
using CSMath;
using Dxf = netDxf.Entities;

namespace ACadSharp.Entities;

public abstract class Entity
{
    private protected Entity(Dxf.EntityObject source, Func<netDxf.Tables.Layer, Layer> layerOf)
    {
        ObjectName = source is Dxf.Polyline2D { IsHeavy: true } ? "POLYLINE" : source.CodeName;
        Layer = layerOf(source.Layer);
    }

    public Layer? Layer { get; }

    /// <summary>The DXF entity name, e.g. LINE.</summary>
    public string ObjectName { get; }

    private protected static XYZ P(netDxf.Vector3 v) => new(v.X, v.Y, v.Z);

    private protected const double RadiansPerDegree = Math.PI / 180.0;

    internal static Entity From(Dxf.EntityObject source, Func<netDxf.Tables.Layer, Layer> layerOf) => source switch
    {
        Dxf.Line line => new Line(line, layerOf),
        Dxf.Polyline2D { IsHeavy: true } polyline => new Polyline2D(polyline, layerOf),
        Dxf.Polyline2D polyline => new LwPolyline(polyline, layerOf),
        Dxf.Polyline3D polyline => new Polyline3D(polyline, layerOf),
        Dxf.Arc arc => new Arc(arc, layerOf),
        Dxf.Circle circle => new Circle(circle, layerOf),
        Dxf.Ellipse ellipse => new Ellipse(ellipse, layerOf),
        Dxf.Point point => new Point(point, layerOf),
        Dxf.Text text => new TextEntity(text, layerOf),
        Dxf.MText text => new MText(text, layerOf),
        Dxf.Insert insert => new Insert(insert, layerOf),
        _ => new Other(source, layerOf),
    };

    /// <summary>An entity kind no caller reads beyond its name and layer.</summary>
    private sealed class Other(Dxf.EntityObject source, Func<netDxf.Tables.Layer, Layer> layerOf) : Entity(source, layerOf);
}

public sealed class Line : Entity
{
    internal Line(Dxf.Line source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
        => (StartPoint, EndPoint) = (P(source.StartPoint), P(source.EndPoint));

    public XYZ StartPoint { get; }
    public XYZ EndPoint { get; }
}

public sealed class LwPolyline : Entity
{
    internal LwPolyline(Dxf.Polyline2D source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
    {
        Vertices = [.. source.Vertexes.Select(v => new Vertex(new XY(v.Position.X, v.Position.Y), v.Bulge))];
        IsClosed = source.IsClosed;
    }

    public List<Vertex> Vertices { get; }
    public bool IsClosed { get; }

    public sealed record Vertex(XY Location, double Bulge);
}

public sealed record Vertex2D(XYZ Location, double Bulge);

public sealed record Vertex3D(XYZ Location);

/// <summary>An old-style 2D POLYLINE.</summary>
public sealed class Polyline2D : Entity
{
    internal Polyline2D(Dxf.Polyline2D source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
    {
        Vertices = [.. source.Vertexes.Select(v => new Vertex2D(new XYZ(v.Position.X, v.Position.Y, 0), v.Bulge))];
        IsClosed = source.IsClosed;
    }

    public List<Vertex2D> Vertices { get; }
    public bool IsClosed { get; }
}

public sealed class Polyline3D : Entity
{
    internal Polyline3D(Dxf.Polyline3D source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
    {
        Vertices = [.. source.Vertexes.Select(v => new Vertex3D(P(v)))];
        IsClosed = source.IsClosed;
    }

    public List<Vertex3D> Vertices { get; }
    public bool IsClosed { get; }
}

/// <summary>A circular arc; angles in radians, counter-clockwise.</summary>
public sealed class Arc : Entity
{
    internal Arc(Dxf.Arc source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
    {
        Center = P(source.Center);
        Radius = source.Radius;
        StartAngle = source.StartAngle * RadiansPerDegree;
        EndAngle = source.EndAngle * RadiansPerDegree;
    }

    public XYZ Center { get; }
    public double Radius { get; }
    public double StartAngle { get; }
    public double EndAngle { get; }
}

public sealed class Circle : Entity
{
    internal Circle(Dxf.Circle source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
        => (Center, Radius) = (P(source.Center), source.Radius);

    public XYZ Center { get; }
    public double Radius { get; }
}

public sealed class Ellipse : Entity
{
    private readonly Dxf.Ellipse source;

    internal Ellipse(Dxf.Ellipse source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
    {
        this.source = source;
        Center = P(source.Center);
        double half = source.MajorAxis / 2;
        // The major axis end is rebuilt here from the wrapped ellipse's full major axis and
        // rotation, so it always lies flat with Z 0 and ignores any extrusion direction, whereas
        // ACadSharp keeps the end point as read from the drawing. For example, a major axis of 10
        // at a rotation of 90 degrees gives about (0, 5, 0).
        MajorAxisEndPoint = new XYZ(half * Math.Cos(source.Rotation * RadiansPerDegree), half * Math.Sin(source.Rotation * RadiansPerDegree), 0);
    }

    public XYZ Center { get; }
    public bool IsFullEllipse => source.IsFullEllipse;
    public double RadiusRatio => source.MajorAxis == 0 ? 1 : source.MinorAxis / source.MajorAxis;

    /// <summary>The end of the major axis, relative to the centre.</summary>
    public XYZ MajorAxisEndPoint { get; }

    /// <summary>The major axis's full length.</summary>
    public double MajorAxis => source.MajorAxis;

    /// <summary>Points along the curve, in drawing coordinates.</summary>
    public List<XYZ> PolygonalVertexes(int precision)
        => [.. source.PolygonalVertexes(precision).Select(v => new XYZ(v.X + Center.X, v.Y + Center.Y, Center.Z))];
}

public sealed class Point : Entity
{
    internal Point(Dxf.Point source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf) => Location = P(source.Position);

    public XYZ Location { get; }
}

public sealed class TextEntity : Entity
{
    internal TextEntity(Dxf.Text source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
        => (Value, InsertPoint, Rotation) = (source.Value, P(source.Position), source.Rotation * RadiansPerDegree);

    public string Value { get; }
    public XYZ InsertPoint { get; }
    public double Rotation { get; }
}

public sealed class MText : Entity
{
    internal MText(Dxf.MText source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
        => (Value, InsertPoint, Rotation) = (source.Value, P(source.Position), source.Rotation * RadiansPerDegree);

    public string Value { get; }
    public XYZ InsertPoint { get; }
    public double Rotation { get; }
}

public sealed class Insert : Entity
{
    private readonly Dxf.Insert source;
    private readonly Func<netDxf.Tables.Layer, Layer> layerOf;

    internal Insert(Dxf.Insert source, Func<netDxf.Tables.Layer, Layer> layerOf) : base(source, layerOf)
        => (this.source, this.layerOf) = (source, layerOf);

    /// <summary>The block's entities as placed by this insert.</summary>
    public IEnumerable<Entity> Explode() => source.Explode().Select(e => From(e, layerOf));
}
