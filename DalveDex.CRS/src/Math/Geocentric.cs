namespace DalveDex.CRS.Math;

/// <summary>
/// Geocentric (Earth-centred, Cartesian X/Y/Z) conversions and Helmert-family shifts.
/// </summary>
public static class Geocentric
{
    private const double ArcSecondsToRadians = System.Math.PI / (180.0 * 3600.0);

    /// <summary>
    /// Converts geographic coordinates (longitude, latitude in degrees, height in metres) to geocentric Cartesian (X, Y, Z) metres.
    /// </summary>
    public static (double X, double Y, double Z) ToGeocentric(Ellipsoid ellipsoid, double longitude, double latitude, double height)
    {
        ArgumentNullException.ThrowIfNull(ellipsoid);
        double latRad = latitude * System.Math.PI / 180.0;
        double lonRad = longitude * System.Math.PI / 180.0;

        double e2 = ellipsoid.EccentricitySquared;
        double sinLat = System.Math.Sin(latRad);
        // n is the prime vertical radius of curvature at this latitude.
        double n = ellipsoid.SemiMajorAxis / System.Math.Sqrt(1.0 - e2 * sinLat * sinLat);

        double x = (n + height) * System.Math.Cos(latRad) * System.Math.Cos(lonRad);
        double y = (n + height) * System.Math.Cos(latRad) * System.Math.Sin(lonRad);
        // (1 - e2) shortens the polar axis term, so the Z axis uses the flattened radius.
        double z = (n * (1.0 - e2) + height) * sinLat;
        return (x, y, z);
    }

    /// <summary>
    /// Converts geocentric Cartesian (X, Y, Z) metres back to geographic coordinates (longitude, latitude in degrees) and ellipsoidal height in metres.
    /// </summary>
    public static (double Longitude, double Latitude, double Height) FromGeocentric(Ellipsoid ellipsoid, double x, double y, double z)
    {
        ArgumentNullException.ThrowIfNull(ellipsoid);
        double a = ellipsoid.SemiMajorAxis;
        double e2 = ellipsoid.EccentricitySquared;

        double p = System.Math.Sqrt(x * x + y * y);
        double lon = System.Math.Atan2(y, x);
        // The starting guess assumes zero height; each pass refines the latitude from the height
        // of the last pass.
        double lat = System.Math.Atan2(z, p * (1.0 - e2));

        double height = 0.0;
        for (int i = 0; i < 30; i++)
        {
            double sinLat = System.Math.Sin(lat);
            double n = a / System.Math.Sqrt(1.0 - e2 * sinLat * sinLat);
            // Projecting onto the normal avoids dividing by cos(lat), which vanishes at the poles.
            height = p * System.Math.Cos(lat) + z * sinLat - n * (1.0 - e2 * sinLat * sinLat);
            double latNew = System.Math.Atan2(z, p * (1.0 - e2 * n / (n + height)));
            if (System.Math.Abs(latNew - lat) < 1e-15) { lat = latNew; break; }
            lat = latNew;
        }
        return (lon * 180.0 / System.Math.PI, lat * 180.0 / System.Math.PI, height);
    }

    /// <summary>
    /// Applies a Helmert-family shift in geocentric space. When <paramref name="inverse"/> is true
    /// the parameters are applied to recover the source-system coordinate from the target-system coordinate.
    /// </summary>
    public static (double X, double Y, double Z) Shift(
        DatumTransformationMethod method,
        HelmertParameters h,
        (double X, double Y, double Z) point,
        bool inverse)
    {
        ArgumentNullException.ThrowIfNull(h);
        // A translation has no rotation or scale, so reversing it is just a negation.
        if (method == DatumTransformationMethod.GeocentricTranslation)
        {
            double translationSign = inverse ? -1.0 : 1.0;
            return (point.X + translationSign * h.Tx, point.Y + translationSign * h.Ty, point.Z + translationSign * h.Tz);
        }

        // Coordinate-frame rotations are the position-vector ones with signs flipped, so both
        // conventions share the formulas below.
        double sign = method == DatumTransformationMethod.HelmertCoordinateFrame ? -1.0 : 1.0;
        // Rotation parameters are in arc-seconds and scale is in parts per million; for example 1
        // ppm gives a scale of 1.000001.
        double rx = sign * h.Rx * ArcSecondsToRadians;
        double ry = sign * h.Ry * ArcSecondsToRadians;
        double rz = sign * h.Rz * ArcSecondsToRadians;
        double scale = 1.0 + h.ScalePpm * 1e-6;

        if (!inverse)
        {
            return (
                scale * (point.X - rz * point.Y + ry * point.Z) + h.Tx,
                scale * (rz * point.X + point.Y - rx * point.Z) + h.Ty,
                scale * (-ry * point.X + rx * point.Y + point.Z) + h.Tz);
        }

        // The inverse undoes translation and scale, then applies the transposed small-angle
        // rotation; this is exact only to first order in the rotations.
        double x0 = (point.X - h.Tx) / scale;
        double y0 = (point.Y - h.Ty) / scale;
        double z0 = (point.Z - h.Tz) / scale;
        return (
            x0 + rz * y0 - ry * z0,
            -rz * x0 + y0 + rx * z0,
            ry * x0 - rx * y0 + z0);
    }
}
