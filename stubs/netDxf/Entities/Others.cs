// Stand-in for netDxf (not served by the package registry): block inserts, hatches, viewports and
// raster images.
using netDxf.Objects;

namespace netDxf.Entities;

/// <summary>A named group of entities drawn relative to its base point (the BLOCKS section).</summary>
internal sealed class Block(string name, Vector3 basePoint, List<EntityObject> entities)
{
    public string Name { get; } = name;
    public Vector3 BasePoint { get; } = basePoint;
    public List<EntityObject> Entities { get; } = entities;
}

/// <summary>A placement of a block.</summary>
public sealed class Insert : EntityObject
{
    internal Insert(Block block, Vector3 position) : base("INSERT") => (Block, Position) = (block, position);

    internal Block Block { get; }
    public Vector3 Position { get; set; }
    internal Vector3 Scale { get; set; } = new(1, 1, 1);

    /// <summary>Degrees counter-clockwise.</summary>
    internal double Rotation { get; set; }

    /// <summary>
    /// The block's entities as placed: moved, scaled and turned by this insert. Parts on layer 0 take
    /// the insert's layer, and ByBlock colours its colour. Nested inserts are left for the caller to open.
    /// </summary>
    public IEnumerable<EntityObject> Explode()
    {
        var placement = new Placement(Block.BasePoint, Position, Scale.X, Scale.Y, Scale.Z, Rotation);
        foreach (var part in Block.Entities)
        {
            if (part.Transformed(placement) is not { } placed)
            {
                yield return part;
                continue;
            }

            if (placed.Layer.Name == "0")
                placed.Layer = Layer;
            if (placed.Color.IsByBlock)
                placed.Color = Color;
            yield return placed;
        }
    }

    internal override EntityObject Transformed(Placement p)
    {
        var turned = p.Turn(new Vector2(Math.Cos(Rotation * Math.PI / 180.0), Math.Sin(Rotation * Math.PI / 180.0)));
        return WithCommon(new Insert(Block, p.Apply(Position))
        {
            Scale = new Vector3(Scale.X * p.Scale, Scale.Y * p.Scale * (p.Mirrored ? -1 : 1), Scale.Z),
            Rotation = Math.Atan2(turned.Y, turned.X) * 180.0 / Math.PI,
        });
    }
}

public sealed class HatchPattern
{
    internal HatchPattern(string name) => Name = name;

    public static HatchPattern Solid => new("SOLID");

    internal string Name { get; }
    internal bool IsSolid => Name.Equals("SOLID", StringComparison.OrdinalIgnoreCase);
}

/// <summary>One closed loop of a hatch: line edges, or a polyline whose vertices carry the bulge in Z.</summary>
public sealed class HatchBoundaryPath
{
    public HatchBoundaryPath(IEnumerable<EntityObject> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);
        Edges = [.. edges.Select<EntityObject, Edge>(entity => entity switch
        {
            Entities.Line line => new Line(new Vector2(line.StartPoint.X, line.StartPoint.Y), new Vector2(line.EndPoint.X, line.EndPoint.Y)),
            Polyline2D polyline => new Polyline(polyline.Vertexes.Select(v => new Vector3(v.Position.X, v.Position.Y, v.Bulge)), polyline.IsClosed),
            _ => throw new ArgumentException($"A {entity.CodeName} cannot bound a hatch here.", nameof(edges)),
        })];
    }

    internal HatchBoundaryPath(List<Edge> edges) => Edges = edges;

    public List<Edge> Edges { get; }

    public abstract class Edge
    {
        private protected Edge() { }
    }

    public sealed class Line(Vector2 start, Vector2 end) : Edge
    {
        public Vector2 Start { get; } = start;
        internal Vector2 End { get; } = end;
    }

    public sealed class Polyline(IEnumerable<Vector3> vertexes, bool isClosed) : Edge
    {
        /// <summary>X and Y the vertex, Z its bulge.</summary>
        public Vector3[] Vertexes { get; } = [.. vertexes];
        internal bool IsClosed { get; } = isClosed;
    }
}

public sealed class Hatch : EntityObject
{
    public Hatch(HatchPattern pattern, IEnumerable<HatchBoundaryPath> paths, bool associative) : base("HATCH")
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(paths);
        Pattern = pattern;
        BoundaryPaths = [.. paths];
        Associative = associative;
    }

    internal HatchPattern Pattern { get; }
    public List<HatchBoundaryPath> BoundaryPaths { get; }
    internal bool Associative { get; }

    internal override EntityObject Transformed(Placement p) => WithCommon(new Hatch(Pattern, BoundaryPaths.Select(path =>
        new HatchBoundaryPath([.. path.Edges.Select<HatchBoundaryPath.Edge, HatchBoundaryPath.Edge>(edge => edge switch
        {
            HatchBoundaryPath.Line line => new HatchBoundaryPath.Line(p.Apply(line.Start), p.Apply(line.End)),
            HatchBoundaryPath.Polyline poly => new HatchBoundaryPath.Polyline(poly.Vertexes.Select(v =>
            {
                var moved = p.Apply(new Vector2(v.X, v.Y));
                return new Vector3(moved.X, moved.Y, p.Mirrored ? -v.Z : v.Z);
            }), poly.IsClosed),
            _ => edge,
        })])), Associative));
}

/// <summary>A paper-space window onto model space.</summary>
public sealed class Viewport : EntityObject
{
    public Viewport(Vector2 center, double width, double height) : base("VIEWPORT")
    {
        Center = new Vector3(center);
        Width = width;
        Height = height;
    }

    /// <summary>Where the window sits on the sheet.</summary>
    internal Vector3 Center { get; set; }
    internal double Width { get; set; }
    internal double Height { get; set; }

    /// <summary>The model-space point at the window's centre.</summary>
    public Vector2 ViewCenter { get; set; }

    /// <summary>How much of model space the window's height shows.</summary>
    public double ViewHeight { get; set; }
}

/// <summary>A raster image placed by its lower-left corner at a width and height in drawing units.</summary>
public sealed class Image : EntityObject
{
    public Image(ImageDefinition definition, Vector2 position, double width, double height)
        : this(definition, new Vector3(position), width, height) { }

    internal Image(ImageDefinition definition, Vector3 position, double width, double height) : base("IMAGE")
    {
        ArgumentNullException.ThrowIfNull(definition);
        Definition = definition;
        Position = position;
        Width = width;
        Height = height;
    }

    public ImageDefinition Definition { get; }
    public Vector3 Position { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    internal override EntityObject Transformed(Placement p)
        => WithCommon(new Image(Definition, p.Apply(Position), Width * p.Scale, Height * p.Scale));
}
