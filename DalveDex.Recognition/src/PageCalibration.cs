using System.Globalization;
using DalveDex.Geometry;

namespace DalveDex.Recognition;

/// <summary>A pairing of a corner picked on the source page with the real-world coordinate it represents.</summary>
public sealed record ControlPair(PagePointD Page, Coordinate Ground);

/// <summary>
/// A scale-rotation-translation transform fitted from page corners to known real-world coordinates (ELRS, or geographical eastings/northings), reporting the
/// residual error so an absurd calibration is caught. PDF page y grows downward while the northing grows upward, so the page y is mirrored before fitting;
/// with two pairs the fit is exact, with more it is least squares and the residuals show how well the pairs agree.
/// </summary>
public sealed class PageCalibration
{
    private readonly double a, b, tx, ty;

    private PageCalibration(double a, double b, double tx, double ty, IReadOnlyList<double> residuals, int pairs)
    {
        this.a = a;
        this.b = b;
        this.tx = tx;
        this.ty = ty;
        Residuals = residuals;
        PairCount = pairs;
    }

    /// <summary>How many pairs the transform was fitted from.</summary>
    public int PairCount { get; }

    /// <summary>The per-pair distance in metres between the fitted ground position and the asserted one; all zero with exactly two pairs.</summary>
    public IReadOnlyList<double> Residuals { get; }

    /// <summary>The root-mean-square residual in metres.</summary>
    public double RmsMetres => Residuals.Count == 0 ? 0 : Math.Sqrt(Residuals.Sum(r => r * r) / Residuals.Count);

    /// <summary>The metres one unit of the source image represents.</summary>
    public double MetresPerUnit => Math.Sqrt((a * a) + (b * b));

    /// <summary>The rotation of the source image in degrees, anticlockwise positive (zero when the image is not rotated).</summary>
    public double RotationDegrees => Math.Atan2(b, a) * 180 / Math.PI;

    /// <summary>
    /// Fits the transform. Fewer than two pairs cannot determine it; a failure names what is wrong rather than throwing.
    /// </summary>
    public static (PageCalibration? Calibration, string Message) Solve(IReadOnlyList<ControlPair> pairs)
    {
        ArgumentNullException.ThrowIfNull(pairs);
        // With one pair the rotation and scale stay undetermined. With exactly two pairs the fit
        // is exact and the residuals are zero, so nothing shows whether the pairs agree.
        if (pairs.Count < 2) return (null, "Calibration needs at least two known points (three or more also show how well they agree).");

        // Work in the page frame with y mirrored (ELRS northing grows upward), centred on the centroids for a well conditioned fit.
        double n = pairs.Count;
        double mx = 0, my = 0, mgx = 0, mgy = 0;
        foreach (ControlPair p in pairs)
        {
            mx += p.Page.X; my += -p.Page.Y;
            mgx += p.Ground.Easting; mgy += p.Ground.Northing;
        }
        mx /= n; my /= n; mgx /= n; mgy /= n;

        double den = 0, num1 = 0, num2 = 0;
        foreach (ControlPair p in pairs)
        {
            double sx = p.Page.X - mx, sy = -p.Page.Y - my;
            double gx = p.Ground.Easting - mgx, gy = p.Ground.Northing - mgy;
            den += (sx * sx) + (sy * sy);
            num1 += (sx * gx) + (sy * gy);
            num2 += (sx * gy) - (sy * gx);
        }
        // den is the spread of the page points about their centroid; below 1e-9 every point sits
        // at one spot on the page and no scale or rotation can be found.
        if (den < 1e-9) return (null, "The known points are all in the same place on the picture; pick points that are apart.");

        // These are the closed-form least-squares terms for scale times cosine and scale times
        // sine. Example: page (0,0) and (10,0) with ground (100,200) and (100,220) give fa = 0 and
        // fb = 2, so the scale is 2 m per unit at 90 degrees.
        double fa = num1 / den, fb = num2 / den;
        // The translation is chosen so that the page centroid, with y mirrored, lands exactly on
        // the ground centroid.
        double ftx = mgx - ((fa * mx) - (fb * my))
             , fty = mgy - ((fb * mx) + (fa * my));
        // A near-zero scale means every ground point coincides, which would later make ToPage
        // divide by almost zero.
        if (Math.Sqrt((fa * fa) + (fb * fb)) < 1e-12) return (null, "The known points do not agree with each other (their ground distances are zero).");

        var residuals = new List<double>();
        foreach (ControlPair p in pairs)
        {
            // Residuals use the raw mirrored page position rather than the centred one, so they
            // exercise the same formula as ToGround.
            double sx = p.Page.X, sy = -p.Page.Y;
            double gx = (fa * sx) - (fb * sy) + ftx, gy = (fb * sx) + (fa * sy) + fty;
            residuals.Add(Math.Sqrt(Math.Pow(gx - p.Ground.Easting, 2) + Math.Pow(gy - p.Ground.Northing, 2)));
        }

        var cal = new PageCalibration(fa, fb, ftx, fty, residuals, pairs.Count);
        string message = pairs.Count == 2
             ? "Calibrated from two points (no check: add a third to see how well they agree)."
             : string.Create(CultureInfo.InvariantCulture, $"Calibrated from {pairs.Count} points; worst miss {residuals.Max():F3} m, RMS {cal.RmsMetres:F3} m.");
        return (cal, message);
    }

    /// <summary>The ground coordinate of a point on the page.</summary>
    public Coordinate ToGround(PagePointD page) => new((a * page.X) - (b * -page.Y) + tx, (b * page.X) + (a * -page.Y) + ty);

    /// <summary>The page position of a ground coordinate (the mirror of <see cref="ToGround"/>; the transform is orthogonal up to its scale).</summary>
    public PagePointD ToPage(Coordinate ground)
    {
        // Invert [x',y'] = A [x,yn] + t where yn is the mirrored page y.
        double gx = ground.Easting - tx, gy = ground.Northing - ty;
        // This is the squared scale; it is nonzero because Solve rejects scales below 1e-12.
        double den = (a * a) + (b * b);
        // The inverse of a scaled rotation is its transpose divided by the squared scale, so no
        // general matrix inversion is needed.
        double x = ((a * gx) + (b * gy)) / den, yn = ((-b * gx) + (a * gy)) / den;
        // The mirroring is undone here so the result is back in page coordinates, with y growing
        // downward.
        return new PagePointD(x, -yn);
    }

    /// <summary>The accuracy a detected corner can be trusted to, in metres: roughly this transform's scale per image unit.</summary>
    public double PixelAccuracyMetres() => MetresPerUnit;
}
