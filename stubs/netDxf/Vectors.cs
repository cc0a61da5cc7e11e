// Stand-in for netDxf (not served by the package registry): plain 2D and 3D vectors.
namespace netDxf;

/// <summary>A point or direction in the plane.</summary>
public readonly record struct Vector2(double X, double Y);

/// <summary>A point or direction in space.</summary>
public readonly record struct Vector3(double X, double Y, double Z)
{
    internal Vector3(Vector2 xy) : this(xy.X, xy.Y, 0) { }
}
