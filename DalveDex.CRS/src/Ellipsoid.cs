namespace DalveDex.CRS;

/// <summary>A reference ellipsoid: its identifier, name, semi-major axis and inverse flattening.</summary>
public sealed record Ellipsoid(
    string Id,
    string Name,
    double SemiMajorAxis,
    double InverseFlattening)
{
    /// <summary>
    /// Flattening is 1 / InverseFlattening; e² = f(2 − f), e.g. 1/298.257223563 gives about
    /// 0.00669438.
    /// </summary>
    public double Flattening => 1d / InverseFlattening;
    public double EccentricitySquared => Flattening * (2d - Flattening);
}
