namespace DalveDex.Geometry;

/// <summary>
/// Absolute bearing measured clockwise from grid north, expressed in radians.
/// Range is [0, 2π). Unit conversions to/from degrees and degrees-minutes-seconds
/// are provided as conveniences.
/// </summary>
public readonly record struct Bearing : IComparable<Bearing>
{
    /// <summary>Two pi, the periodicity of the bearing range.</summary>
    public const double TwoPi = Math.PI * 2d;

    /// <summary>
    /// Every instance holds a value in [0, 2π), so equality, ordering and Separation can compare
    /// raw radians directly.
    /// </summary>
    private readonly double _radians;

    private Bearing(double radians) => _radians = radians;

    /// <summary>Bearing expressed in radians, clockwise from north, in [0, 2π).</summary>
    public double Radians => _radians;

    /// <summary>Bearing expressed in degrees, in [0, 360).</summary>
    public double Degrees => Radians * 180d / Math.PI;

    /// <summary>The bearing pointing due north.</summary>
    public static Bearing North => new(0d);

    /// <summary>
    /// Create a bearing from a radian value. Values outside the canonical range are
    /// normalised modulo 2π rather than rejected.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if <paramref name="radians"/> is non-finite.
    /// </exception>
    public static Bearing FromRadians(double radians)
    {
        if (!double.IsFinite(radians))
        {
            throw new ArgumentOutOfRangeException(nameof(radians), radians,
                "Bearing must be a finite number.");
        }

        // The .NET remainder takes the sign of the dividend; we want a non-negative result.
        var normalised = radians % TwoPi;
        // For example, -π/2 % 2π gives -π/2, and adding 2π yields 3π/2, which is 270°.
        if (normalised < 0d)
        {
            normalised += TwoPi;
        }

        // The above can land exactly on TwoPi for inputs that are tiny negatives.
        if (normalised >= TwoPi)
        {
            // A tiny negative such as -1e-20 plus 2π rounds to exactly 2π, and wrapping it to zero
            // keeps the range half-open.
            normalised = 0d;
        }

        return new Bearing(normalised);
    }

    /// <summary>Create a bearing from a degree value, normalised into [0, 360).</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if <paramref name="degrees"/> is non-finite.
    /// </exception>
    public static Bearing FromDegrees(double degrees)
    {
        // A finite but very large degree value can overflow to infinity when multiplied by π, and
        // FromRadians then rejects it.
        if (!double.IsFinite(degrees))
        {
            throw new ArgumentOutOfRangeException(nameof(degrees), degrees,
                "Bearing must be a finite number.");
        }

        return FromRadians(degrees * Math.PI / 180d);
    }

    /// <summary>
    /// Create a bearing from degrees, minutes, and seconds. The sign of
    /// <paramref name="degrees"/> applies to the whole value (so
    /// <c>FromDegreesMinutesSeconds(-30, 0, 0)</c> equals <c>FromDegrees(-30)</c>).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if <paramref name="minutes"/> is not in [0, 60) or
    /// <paramref name="seconds"/> is not in [0, 60).
    /// </exception>
    public static Bearing FromDegreesMinutesSeconds(int degrees, int minutes, double seconds)
    {
        // Minutes and seconds must be non-negative because the sign is carried only by degrees.
        if (minutes is < 0 or >= 60)
        {
            throw new ArgumentOutOfRangeException(nameof(minutes), minutes,
                "Minutes must be in [0, 60).");
        }

        if (seconds is < 0d or >= 60d)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds), seconds,
                "Seconds must be in [0, 60).");
        }

        // For example, (-30, 15, 0) gives a total of 30.25, which is negated to -30.25 and then
        // normalises to 329.75°.
        var total = Math.Abs(degrees) + minutes / 60d + seconds / 3600d;
        return FromDegrees(degrees < 0 ? -total : total);
    }

    /// <summary>Reverse of this bearing, normalised into [0, 360).</summary>
    public Bearing Reverse() => FromRadians(Radians + Math.PI);

    /// <summary>Convert to the equivalent quadrantal bearing.</summary>
    public QuadrantalBearing ToQuadrantal()
    {
        // Each branch builds the angle measured from the nearer north or south axis, so it stays
        // in [0, 90].
        var deg = Degrees;

        if (deg < 90d)
        {
            return new(Quadrant.NorthEast, FromDegrees(deg));
        }

        if (deg < 180d)
        {
            return new(Quadrant.SouthEast, FromDegrees(180d - deg));
        }

        if (deg < 270d)
        {
            return new(Quadrant.SouthWest, FromDegrees(deg - 180d));
        }

        // This covers [270, 360), so 300° becomes a north-west bearing of 60°.
        return new(Quadrant.NorthWest, FromDegrees(360d - deg));
    }

    /// <summary>Convert to a classical degrees/minutes/seconds split.</summary>
    public (int Degrees, int Minutes, double Seconds) ToDegreesMinutesSeconds()
    {
        var total = Degrees;
        // Floor is correct here because Degrees is never negative.
        var unitDegrees = (int)Math.Floor(total);
        // For example, 123.5125° gives 123°, then 30.75 minutes, so 30' and 45".
        var totalMinutes = (total - unitDegrees) * 60d;
        var unitMinutes = (int)Math.Floor(totalMinutes);
        // Floating-point rounding can make this value land just under 60.
        var totalSeconds = (totalMinutes - unitMinutes) * 60d;

        return (unitDegrees, unitMinutes, totalSeconds);
    }

    /// <summary>
    /// Smallest absolute angular separation between two bearings, in radians. Always
    /// in [0, π] regardless of orientation.
    /// </summary>
    public static double Separation(Bearing left, Bearing right)
    {
        var diff = Math.Abs(left.Radians - right.Radians);
        // For example, 350° and 10° differ by 340°, so the result is 360 − 340 = 20°, expressed in
        // radians.
        return diff > Math.PI ? TwoPi - diff : diff;
    }

    /// <inheritdoc />
    public static bool operator <(Bearing left, Bearing right) => left.CompareTo(right) < 0;

    /// <inheritdoc />
    public static bool operator <=(Bearing left, Bearing right) => left.CompareTo(right) <= 0;

    /// <inheritdoc />
    public static bool operator >(Bearing left, Bearing right) => left.CompareTo(right) > 0;

    /// <inheritdoc />
    public static bool operator >=(Bearing left, Bearing right) => left.CompareTo(right) >= 0;

    /// <inheritdoc />
    public int CompareTo(Bearing other) => Radians.CompareTo(other.Radians);

    /// <inheritdoc />
    public override string ToString()
    {
        var (d, m, s) = ToDegreesMinutesSeconds();
        // The "00.0" format rounds, so a seconds value of 59.96 prints as 60.0 and the minutes are
        // not carried.
        return $"{d:000}° {m:00}' {s:00.0}\"";
    }
}
