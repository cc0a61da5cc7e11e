/*
 * Converts between geographic degrees and Transverse Mercator easting/northing on one ellipsoid.
 * The constructor computes, once, the eccentricity, the scaled radius k0A, the six-term forward
 * (alpha) and inverse (beta) series coefficients, and xi0, the origin latitude's value on the
 * projected northing axis; Forward and Inverse only read these. Forward turns latitude into a
 * conformal tangent, forms spherical transverse Mercator coordinates, adds the alpha series, then
 * scales and offsets. Inverse undoes the offsets and scale, subtracts the beta series, and
 * recovers geodetic latitude by Newton iteration in GeodeticTau.
 */
namespace DalveDex.CRS.Math;

/// <summary>
/// Transverse Mercator projection (Karney, 2011).
/// </summary>
public sealed class TransverseMercator
{
    private readonly double e;
    private readonly double e2;
    private readonly double k0A;
    private readonly double xi0;
    private readonly TransverseMercatorParameters parameters;
    /// <summary>
    /// Only indices 1 to 6 are filled and read, so index j lines up with the 2j harmonic in every
    /// series loop; index 0 stays zero.
    /// </summary>
    private readonly double[] alpha = new double[7];
    private readonly double[] beta = new double[7];

    /// <summary>
    /// Initialises the projection from an ellipsoid and set of parameters.
    /// </summary>
    public TransverseMercator(Ellipsoid ellipsoid, TransverseMercatorParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(ellipsoid);
        ArgumentNullException.ThrowIfNull(parameters);
        this.parameters = parameters;

        double f = ellipsoid.Flattening;
        this.e2 = ellipsoid.EccentricitySquared;
        this.e = System.Math.Sqrt(e2);
        // n is the third flattening; for example, a flattening of 0.0033528 gives n = 0.0033528 /
        // 1.9966472, about 0.0016792.
        double n = f / (2.0 - f);
        double n2 = n * n, n3 = n2 * n, n4 = n3 * n, n5 = n4 * n, n6 = n5 * n;
        double a1 = ellipsoid.SemiMajorAxis / (1.0 + n) * (1.0 + n2 / 4.0 + n4 / 64.0 + n6 / 256.0);

        // Series coefficients to sixth order in the third flattening
        alpha[1] = n / 2.0 - 2.0 * n2 / 3.0 + 5.0 * n3 / 16.0 + 41.0 * n4 / 180.0 - 127.0 * n5 / 288.0 + 7891.0 * n6 / 37800.0;
        alpha[2] = 13.0 * n2 / 48.0 - 3.0 * n3 / 5.0 + 557.0 * n4 / 1440.0 + 281.0 * n5 / 630.0 - 1983433.0 * n6 / 1935360.0;
        alpha[3] = 61.0 * n3 / 240.0 - 103.0 * n4 / 140.0 + 15061.0 * n5 / 26880.0 + 167603.0 * n6 / 181440.0;
        alpha[4] = 49561.0 * n4 / 161280.0 - 179.0 * n5 / 168.0 + 6601661.0 * n6 / 7257600.0;
        alpha[5] = 34729.0 * n5 / 80640.0 - 3418889.0 * n6 / 1995840.0;
        alpha[6] = 212378941.0 * n6 / 319334400.0;
        beta[1] = n / 2.0 - 2.0 * n2 / 3.0 + 37.0 * n3 / 96.0 - n4 / 360.0 - 81.0 * n5 / 512.0 + 96199.0 * n6 / 604800.0;
        beta[2] = n2 / 48.0 + n3 / 15.0 - 437.0 * n4 / 1440.0 + 46.0 * n5 / 105.0 - 1118711.0 * n6 / 3870720.0;
        beta[3] = 17.0 * n3 / 480.0 - 37.0 * n4 / 840.0 - 209.0 * n5 / 4480.0 + 5569.0 * n6 / 90720.0;
        beta[4] = 4397.0 * n4 / 161280.0 - 11.0 * n5 / 504.0 - 830251.0 * n6 / 7257600.0;
        beta[5] = 4583.0 * n5 / 161280.0 - 108847.0 * n6 / 3991680.0;
        beta[6] = 20648693.0 * n6 / 638668800.0;

        this.k0A = parameters.ScaleFactor * a1;
        // xi0 is what Forward computes as xi at the origin latitude on the central meridian, where
        // eta' is 0 and cosh(0) is 1, so subtracting it gives zero northing offset there.
        double xi0 = System.Math.Atan(ConformalTau(DegToRad(parameters.LatitudeOfOrigin)));
        double s = 0.0;
        for (int j = 1; j <= 6; j++) s += alpha[j] * System.Math.Sin(2.0 * j * xi0);
        this.xi0 = xi0 + s;
    }

    /// <summary>
    /// Projects geographic coordinates (longitude then latitude, degrees) to projected coordinates.
    /// </summary>
    public (double Easting, double Northing) Forward(double longitude, double latitude)
    {
        double lon = DegToRad(longitude - parameters.CentralMeridian);
        double tau = ConformalTau(DegToRad(latitude));
        // At the central meridian, sin(lon) is 0, so eta' is 0 and xi' is atan(tau), the conformal
        // latitude itself.
        double xiPrime = System.Math.Atan2(tau, System.Math.Cos(lon));
        double etaPrime = System.Math.Asinh(System.Math.Sin(lon) / System.Math.Sqrt(tau * tau + System.Math.Cos(lon) * System.Math.Cos(lon)));

        double xi = xiPrime;
        double eta = etaPrime;
        for (int j = 1; j <= 6; j++)
        {
            xi += alpha[j] * System.Math.Sin(2.0 * j * xiPrime) * System.Math.Cosh(2.0 * j * etaPrime);
            eta += alpha[j] * System.Math.Cos(2.0 * j * xiPrime) * System.Math.Sinh(2.0 * j * etaPrime);
        }
        // At the origin point, eta is 0 and xi equals xi0, so the result is exactly (FalseEasting,
        // FalseNorthing).
        return (parameters.FalseEasting + k0A * eta, parameters.FalseNorthing + k0A * (xi - xi0));
    }

    /// <summary>
    /// Unprojects an easting/northing to geographic coordinates (longitude then latitude, degrees).
    /// </summary>
    public (double Longitude, double Latitude) Inverse(double easting, double northing)
    {
        double xi = (northing - parameters.FalseNorthing) / k0A + xi0;
        double eta = (easting - parameters.FalseEasting) / k0A;

        double xiPrime = xi;
        double etaPrime = eta;
        // The beta series is evaluated at the unprimed xi and eta, mirroring Forward, which
        // evaluates alpha at the primed values.
        for (int j = 1; j <= 6; j++)
        {
            xiPrime -= beta[j] * System.Math.Sin(2.0 * j * xi) * System.Math.Cosh(2.0 * j * eta);
            etaPrime -= beta[j] * System.Math.Cos(2.0 * j * xi) * System.Math.Sinh(2.0 * j * eta);
        }

        double sinhEta = System.Math.Sinh(etaPrime);
        double cosXi = System.Math.Cos(xiPrime);
        double tauPrime = System.Math.Sin(xiPrime) / System.Math.Sqrt(sinhEta * sinhEta + cosXi * cosXi);
        double lon = System.Math.Atan2(sinhEta, cosXi);
        double tau = GeodeticTau(tauPrime);
        return (parameters.CentralMeridian + RadToDeg(lon), RadToDeg(System.Math.Atan(tau)));
    }

    private static double DegToRad(double d) => d * System.Math.PI / 180.0;
    private static double RadToDeg(double r) => r * 180.0 / System.Math.PI;

    /// <summary>
    /// Returns the tangent of the conformal latitude for a geodetic latitude phi in radians; this
    /// form has no division by cos(phi).
    /// </summary>
    private double ConformalTau(double phi)
    {
        double t = System.Math.Tan(phi);
        double s = System.Math.Sinh(e * System.Math.Atanh(e * t / System.Math.Sqrt(1.0 + t * t)));
        return t * System.Math.Sqrt(1.0 + s * s) - s * System.Math.Sqrt(1.0 + t * t);
    }

    /// <summary>
    /// Inverts ConformalTau by Newton's method, starting from tau' itself and stopping when a step
    /// falls below 1e-14 or after 20 steps, whichever comes first.
    /// </summary>
    private double GeodeticTau(double tauPrime)
    {
        double t = tauPrime;
        for (int i = 0; i < 20; i++)
        {
            double s = System.Math.Sinh(e * System.Math.Atanh(e * t / System.Math.Sqrt(1.0 + t * t)));
            double tauI = t * System.Math.Sqrt(1.0 + s * s) - s * System.Math.Sqrt(1.0 + t * t);
            // The correction is the mismatch divided by the derivative of the conformal tangent
            // with respect to t.
            double dt = (tauPrime - tauI) / System.Math.Sqrt(1.0 + tauI * tauI) * (1.0 + (1.0 - e2) * t * t) / ((1.0 - e2) * System.Math.Sqrt(1.0 + t * t));
            t += dt;
            if (System.Math.Abs(dt) < 1e-14) break;
        }
        return t;
    }
}
