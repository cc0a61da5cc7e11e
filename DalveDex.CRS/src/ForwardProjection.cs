using DalveDex.CRS.Math;

namespace DalveDex.CRS;

/// <summary>
/// Converts latitude/longitude to projected (northing/easting) coordinates
/// using the Transverse Mercator projection's <see cref="TransverseMercator.Forward"/>.
/// </summary>
public sealed class ForwardProjection : CoordinateOperation
{
    private readonly TransverseMercator tm;
    private readonly string crsName;

    /// <summary>
    /// Creates a forward projection for a projected CRS.
    /// </summary>
    public ForwardProjection(CoordinateReferenceSystem crs)
    {
        ArgumentNullException.ThrowIfNull(crs);
        // Only a projected CRS carries projection parameters, so a geographic CRS throws
        // ArgumentException here.
        this.tm = new TransverseMercator(crs.Datum.Ellipsoid, crs.Projection
            ?? throw new ArgumentException("Not a projected CRS.", nameof(crs)));
        this.crsName = crs.Name;
    }

    /// <inheritdoc />
    public override string Description => $"Transverse Mercator (latitude/longitude to {crsName})";

    /// <inheritdoc />
    public override CrsCoordinate Apply(CrsCoordinate c)
    {
        // X is read as longitude and Y as latitude, in degrees; the result holds easting in X and
        // northing in Y, and Z is carried through untouched.
        var (x, y) = tm.Forward(c.X, c.Y);
        return new CrsCoordinate(x, y, c.Z);
    }
}
