using DalveDex.CRS.Math;

namespace DalveDex.CRS;

/// <summary>
/// Converts projected (northing/easting) coordinates to latitude/longitude
/// using the Transverse Mercator projection's <see cref="TransverseMercator.Inverse"/>.
/// </summary>
public sealed class InverseProjection : CoordinateOperation
{
    private readonly TransverseMercator tm;
    private readonly string crsName;

    /// <summary>
    /// Creates an inverse projection from a projected CRS.
    /// </summary>
    public InverseProjection(CoordinateReferenceSystem crs)
    {
        ArgumentNullException.ThrowIfNull(crs);
        // A CRS with no projection parameters cannot be projected, so it is rejected here instead
        // of failing on first use.
        this.tm = new TransverseMercator(crs.Datum.Ellipsoid, crs.Projection
            ?? throw new ArgumentException("Not a projected CRS.", nameof(crs)));
        this.crsName = crs.Name;
    }

    /// <inheritdoc />
    public override string Description => $"Inverse Transverse Mercator ({crsName} to latitude/longitude)";

    /// <inheritdoc />
    public override CrsCoordinate Apply(CrsCoordinate c)
    {
        // The incoming X is easting and Y is northing; the result puts longitude in X and latitude
        // in Y, and Z passes through unchanged.
        var (lon, lat) = tm.Inverse(c.X, c.Y);
        return new CrsCoordinate(lon, lat, c.Z);
    }
}
