// Stand-in for ACadSharp's CSMath (not served by the package registry): plain 2D and 3D points.
namespace CSMath;

public readonly record struct XY(double X, double Y);

public readonly record struct XYZ(double X, double Y, double Z);
