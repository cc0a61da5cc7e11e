// Stand-in for netDxf (not served by the package registry): lines, polylines, circles, arcs,
// ellipses, solids and points.
namespace netDxf.Entities;

public sealed class Line : EntityObject
{
    public Line(Vector2 startPoint, Vector2 endPoint) : this(new Vector3(startPoint), new Vector3(endPoint)) { }

    internal Line(Vector3 startPoint, Vector3 endPoint) : base("LINE")
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
    }

    public Vector3 StartPoint { get; set; }
    public Vector3 EndPoint { get; set; }

    internal override EntityObject Transformed(Placement p) => WithCommon(new Line(p.Apply(StartPoint), p.Apply(EndPoint)));
}

public enum PolylineSmoothType
{
    NoSmooth = 0,
}

public sealed class Polyline2DVertex
{
    public Polyline2DVertex(double x, double y, double bulge = 0) => (Position, Bulge) = (new Vector2(x, y), bulge);

    public Vector2 Position { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }

    /// <summary>tan(θ/4) of the arc to the next vertex; 0 straight, positive counter-clockwise.</summary>
    public double Bulge { get; set; }
}

/// <summary>A 2D polyline with bulges and widths, written as LWPOLYLINE.</summary>
public sealed class Polyline2D : EntityObject
{
    public Polyline2D(IEnumerable<Vector2> vertexes, bool isClosed = false)
        : this(vertexes.Select(v => new Polyline2DVertex(v.X, v.Y)), isClosed) { }

    public Polyline2D(IEnumerable<Polyline2DVertex> vertexes, bool isClosed = false) : base("LWPOLYLINE")
    {
        ArgumentNullException.ThrowIfNull(vertexes);
        Vertexes = [.. vertexes];
        IsClosed = isClosed;
    }

    public List<Polyline2DVertex> Vertexes { get; }
    public bool IsClosed { get; set; }
    public PolylineSmoothType SmoothType { get; set; }
    internal double Elevation { get; set; }

    /// <summary>Read from an old-style POLYLINE rather than an LWPOLYLINE.</summary>
    internal bool IsHeavy { get; set; }

    public void SetConstantWidth(double width)
    {
        foreach (var vertex in Vertexes)
        {
            vertex.StartWidth = width;
            vertex.EndWidth = width;
        }
    }

    /// <summary>The outline as straight pieces: each bulged segment becomes <paramref name="precision"/> chords.</summary>
    public List<Vector2> PolygonalVertexes(int precision)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(precision, 1);
        var points = new List<Vector2>();
        for (int i = 0; i < Vertexes.Count; i++)
        {
            var from = Vertexes[i];
            points.Add(from.Position);
            bool last = i == Vertexes.Count - 1;
            if ((last && !IsClosed) || from.Bulge == 0)
                continue;

            var to = Vertexes[last ? 0 : i + 1].Position;
            double theta = 4 * Math.Atan(from.Bulge);
            double dx = to.X - from.Position.X, dy = to.Y - from.Position.Y;
            double chord = Math.Sqrt((dx * dx) + (dy * dy));
            if (chord == 0)
                continue;

            // The centre sits on the chord's perpendicular bisector, at a signed distance set by the bulge.
            double radius = chord / (2 * Math.Sin(theta / 2));
            double offset = radius * Math.Cos(theta / 2);
            double cx = ((from.Position.X + to.X) / 2) - (offset * dy / chord);
            double cy = ((from.Position.Y + to.Y) / 2) + (offset * dx / chord);
            double start = Math.Atan2(from.Position.Y - cy, from.Position.X - cx);
            double r = Math.Abs(radius);
            for (int k = 1; k < precision; k++)
            {
                double angle = start + (theta * k / precision);
                points.Add(new Vector2(cx + (r * Math.Cos(angle)), cy + (r * Math.Sin(angle))));
            }
        }

        return points;
    }

    internal override EntityObject Transformed(Placement p)
    {
        var copy = new Polyline2D(Vertexes.Select(v =>
        {
            var moved = p.Apply(v.Position);
            return new Polyline2DVertex(moved.X, moved.Y, p.Mirrored ? -v.Bulge : v.Bulge)
            {
                StartWidth = v.StartWidth * p.Scale,
                EndWidth = v.EndWidth * p.Scale,
            };
        }), IsClosed) { SmoothType = SmoothType, IsHeavy = IsHeavy };
        return WithCommon(copy);
    }
}

/// <summary>A polyline through points in space, written as a POLYLINE with 3D vertices.</summary>
public sealed class Polyline3D : EntityObject
{
    internal Polyline3D(IEnumerable<Vector3> vertexes, bool isClosed = false) : base("POLYLINE")
    {
        ArgumentNullException.ThrowIfNull(vertexes);
        Vertexes = [.. vertexes];
        IsClosed = isClosed;
    }

    public List<Vector3> Vertexes { get; }
    public bool IsClosed { get; set; }

    internal override EntityObject Transformed(Placement p) => WithCommon(new Polyline3D(Vertexes.Select(p.Apply), IsClosed));
}

public sealed class Circle : EntityObject
{
    public Circle(Vector2 center, double radius) : this(new Vector3(center), radius) { }

    internal Circle(Vector3 center, double radius) : base("CIRCLE") => (Center, Radius) = (center, radius);

    public Vector3 Center { get; set; }
    public double Radius { get; set; }

    internal override EntityObject Transformed(Placement p) => WithCommon(new Circle(p.Apply(Center), Radius * p.Scale));
}

/// <summary>A circular arc, counter-clockwise from <see cref="StartAngle"/> to <see cref="EndAngle"/> (degrees).</summary>
public sealed class Arc : EntityObject
{
    public Arc(Vector2 center, double radius, double startAngle, double endAngle)
        : this(new Vector3(center), radius, startAngle, endAngle) { }

    internal Arc(Vector3 center, double radius, double startAngle, double endAngle) : base("ARC")
    {
        Center = center;
        Radius = radius;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public Vector3 Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }

    internal override EntityObject Transformed(Placement p)
    {
        double start = p.Angle(StartAngle), end = p.Angle(EndAngle);
        // A mirror reverses the sweep, so the ends trade places to keep it counter-clockwise.
        return WithCommon(p.Mirrored
            ? new Arc(p.Apply(Center), Radius * p.Scale, end, start)
            : new Arc(p.Apply(Center), Radius * p.Scale, start, end));
    }
}

/// <summary>An ellipse or elliptical arc; angles in degrees, the axes as full lengths.</summary>
public sealed class Ellipse : EntityObject
{
    internal Ellipse(Vector3 center, double majorAxis, double minorAxis, double rotation, double startAngle, double endAngle)
        : base("ELLIPSE")
    {
        Center = center;
        MajorAxis = majorAxis;
        MinorAxis = minorAxis;
        Rotation = rotation;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public Vector3 Center { get; set; }
    public double MajorAxis { get; set; }
    internal double MinorAxis { get; set; }
    internal double Rotation { get; set; }
    internal double StartAngle { get; set; }
    internal double EndAngle { get; set; }

    public bool IsFullEllipse => Math.Abs(Placement.Normalise(EndAngle - StartAngle)) < 1e-9;

    /// <summary>Points along the curve, relative to its centre: a full ellipse's points do not repeat the first.</summary>
    public List<Vector2> PolygonalVertexes(int precision)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(precision, 2);
        double start = StartAngle * Math.PI / 180.0;
        double sweep = IsFullEllipse ? 2 * Math.PI : Placement.Normalise(EndAngle - StartAngle) * Math.PI / 180.0;
        int steps = IsFullEllipse ? precision : precision - 1;
        double a = MajorAxis / 2, b = MinorAxis / 2;
        double cos = Math.Cos(Rotation * Math.PI / 180.0), sin = Math.Sin(Rotation * Math.PI / 180.0);
        var points = new List<Vector2>(precision);
        for (int i = 0; i < precision; i++)
        {
            double t = start + (sweep * i / steps);
            double x = a * Math.Cos(t), y = b * Math.Sin(t);
            points.Add(new Vector2((x * cos) - (y * sin), (x * sin) + (y * cos)));
        }

        return points;
    }

    internal override EntityObject Transformed(Placement p)
    {
        var major = p.Turn(new Vector2(Math.Cos(Rotation * Math.PI / 180.0), Math.Sin(Rotation * Math.PI / 180.0)));
        double rotation = Math.Atan2(major.Y, major.X) * 180.0 / Math.PI;
        return WithCommon(new Ellipse(p.Apply(Center), MajorAxis * p.Scale, MinorAxis * p.Scale, rotation,
            p.Mirrored ? -EndAngle : StartAngle, p.Mirrored ? -StartAngle : EndAngle));
    }
}

/// <summary>A filled triangle or quadrilateral; the four corners run in zigzag order.</summary>
public sealed class Solid : EntityObject
{
    public Solid(Vector2 firstVertex, Vector2 secondVertex, Vector2 thirdVertex)
        : this(firstVertex, secondVertex, thirdVertex, thirdVertex) { }

    public Solid(Vector2 firstVertex, Vector2 secondVertex, Vector2 thirdVertex, Vector2 fourthVertex) : base("SOLID")
    {
        FirstVertex = firstVertex;
        SecondVertex = secondVertex;
        ThirdVertex = thirdVertex;
        FourthVertex = fourthVertex;
    }

    public Vector2 FirstVertex { get; set; }
    public Vector2 SecondVertex { get; set; }
    public Vector2 ThirdVertex { get; set; }
    public Vector2 FourthVertex { get; set; }

    internal override EntityObject Transformed(Placement p)
        => WithCommon(new Solid(p.Apply(FirstVertex), p.Apply(SecondVertex), p.Apply(ThirdVertex), p.Apply(FourthVertex)));
}

public sealed class Point : EntityObject
{
    internal Point(Vector3 position) : base("POINT") => Position = position;

    public Vector3 Position { get; set; }

    internal override EntityObject Transformed(Placement p) => WithCommon(new Point(p.Apply(Position)));
}
