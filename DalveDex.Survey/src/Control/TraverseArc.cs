using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// A circular arc of a traverse, bowing out between two control points.
/// </summary>
/// <param name="Centre">The centre of the arc.</param>
/// <param name="Radius">Its radius.</param>
/// <param name="StartAngle">The bearing of the arc's start from its centre, in radians.</param>
/// <param name="Sweep">The angle it turns through, in radians - negative on a clockwise arc.</param>
/// <param name="Start">Where the arc begins.</param>
/// <param name="End">Where the arc ends.</param>
/// <param name="Apex">The point of the arc furthest from its chord.</param>
/// <param name="OutwardEast">The east component of the unit direction from the chord's
/// middle towards the apex.</param>
/// <param name="OutwardNorth">The north component of that outward direction.</param>
/// <remarks>
/// <para>
/// Built between two known coordinates, <see cref="Start"/> and <see cref="End"/> are
/// those two points themselves unless a trim moves them along the arc. The apex lies
/// <c>bulge × chord</c> off the chord at its midpoint.
/// </para>
/// </remarks>
public sealed record TraverseArc(
    Coordinate Centre,
    double Radius,
    double StartAngle,
    double Sweep,
    Coordinate Start,
    Coordinate End,
    Coordinate Apex,
    double OutwardEast,
    double OutwardNorth)
{
    /// <summary>
    /// The apex offset, as a share of the chord, used when none is given.
    /// </summary>
    public const double DefaultBulge = 0.14;

    /// <summary>
    /// Builds the arc between two points, its apex <paramref name="bulge"/> times the chord off
    /// the chord's midpoint, with each end moved back along the arc by the chord distance
    /// <paramref name="trimFrom"/> or <paramref name="trimTo"/>. Returns null when the points
    /// coincide, the bulge is not positive, or the trims leave no arc.
    /// </summary>
    public static TraverseArc? Between(
        Coordinate from,
        Coordinate to,
        double bulge = DefaultBulge,
        double trimFrom = 0.0,
        double trimTo = 0.0)
    {
        var tx = to.Easting - from.Easting;
        var ty = to.Northing - from.Northing;
        var chord = Math.Sqrt((tx * tx) + (ty * ty));
        if (!double.IsFinite(chord) || chord <= 1e-9 || !double.IsFinite(bulge) || bulge <= 0.0)
        {
            return null;
        }

        // Half the chord is a semicircle. A larger bulge would need more than half a circle, which
        // the arcsine below cannot give.
        bulge = Math.Min(bulge, 0.5);
        trimFrom = double.IsFinite(trimFrom) ? Math.Max(0.0, trimFrom) : 0.0;
        trimTo = double.IsFinite(trimTo) ? Math.Max(0.0, trimTo) : 0.0;

        // The unit normal to the chord, on the side the apex bulges to.
        var outwardEast = -ty / chord;
        // This normal lies to the left of the direction from the first point to the second, so the
        // arc runs clockwise and its sweep is negative.
        var outwardNorth = tx / chord;

        var apexOffset = chord * bulge;
        // The sagitta relation: half-chord squared plus offset squared, over twice the offset. For
        // example, a chord of 10 with bulge 0.14 gives an offset of 1.4 and a radius of (25 +
        // 1.96) / 2.8 ≈ 9.63.
        var radius = ((chord * chord / 4.0) + (apexOffset * apexOffset)) / (2.0 * apexOffset);
        var midpoint = new Coordinate(
            (from.Easting + to.Easting) / 2.0,
            (from.Northing + to.Northing) / 2.0);
        // The centre sits on the side opposite the apex, radius minus offset from the midpoint.
        // That distance is never negative, because the bulge is at most 0.5.
        var centre = new Coordinate(
            midpoint.Easting - (outwardEast * (radius - apexOffset)),
            midpoint.Northing - (outwardNorth * (radius - apexOffset)));

        // A trim is chord distance; turn it back into the angle it sweeps on the circle.
        static double Trim(double distance, double radius)
        {
            if (distance <= 0.0)
            {
                return 0.0;
            }

            // No chord on this circle can exceed its diameter. Infinity makes the caller reject
            // the arc.
            return distance >= (2.0 * radius)
                ? double.PositiveInfinity
                : 2.0 * Math.Asin(distance / (2.0 * radius));
        }

        // The point of the circle at an angle from its centre.
        Coordinate At(double angle)
            => new(
                centre.Easting + (radius * Math.Cos(angle)),
                centre.Northing + (radius * Math.Sin(angle)));

        var apex = new Coordinate(
            midpoint.Easting + (outwardEast * apexOffset),
            midpoint.Northing + (outwardNorth * apexOffset));
        // Clamped because rounding can push the ratio just past 1 near a semicircle, where the
        // arcsine would give NaN.
        var halfSpan = Math.Asin(Math.Clamp(chord / (2.0 * radius), -1.0, 1.0));
        var sweep = -2.0 * halfSpan;
        // A semicircle's bulge is half the chord; there the sweep is a half turn.
        if (bulge > 0.499999999999)
        {
            sweep = -Math.PI;
        }

        var startAngle = Math.Atan2(from.Northing - centre.Northing, from.Easting - centre.Easting);
        var startTrim = Trim(trimFrom, radius);
        var endTrim = Trim(trimTo, radius);
        // Trims that use up the whole arc leave nothing to draw.
        if (!double.IsFinite(startTrim) || !double.IsFinite(endTrim)
            || startTrim + endTrim >= Math.Abs(sweep) - 1e-9)
        {
            return null;
        }

        // The sweep is clockwise, so moving the start forward along the arc lowers its angle.
        startAngle -= startTrim;
        // Adding positive trims to a negative sweep shrinks its size. The check above keeps it
        // from reaching zero or changing sign.
        sweep += startTrim + endTrim;
        return new TraverseArc(
            centre,
            radius,
            startAngle,
            sweep,
            At(startAngle),
            At(startAngle + sweep),
            apex,
            outwardEast,
            outwardNorth);
    }

    /// <summary>
    /// The point on the arc <paramref name="along"/> of the way from its start to its
    /// end: 0 is <see cref="Start"/>, 1 is <see cref="End"/>.
    /// </summary>
    public Coordinate PointAt(double along)
    {
        // Values outside 0 to 1 are not clamped. They carry on around the same circle past the
        // ends.
        var angle = this.StartAngle + (this.Sweep * along);
        return new Coordinate(
            this.Centre.Easting + (this.Radius * Math.Cos(angle)),
            this.Centre.Northing + (this.Radius * Math.Sin(angle)));
    }

    /// <summary>
    /// The arc as an ordered run of coordinates, its two ends included, in
    /// <paramref name="segments"/> equal divisions.
    /// </summary>
    public IReadOnlyList<Coordinate> Sample(int segments = 24)
    {
        // At least one division, so both ends are always present. The cap bounds the array at 1025
        // points.
        segments = Math.Clamp(segments, 1, 1024);
        var samples = new Coordinate[segments + 1];
        for (var i = 0; i <= segments; i++)
        {
            samples[i] = this.PointAt((double)i / segments);
        }

        return samples;
    }

    /// <summary>
    /// The unit vector along the arc's travel direction at <paramref name="along"/>.
    /// Negative sweep runs clockwise; positive runs counter-clockwise.
    /// </summary>
    public (double EastComponent, double NorthComponent) TangentAt(double along)
    {
        var angle = this.StartAngle + (this.Sweep * along);
        var direction = Math.Sign(this.Sweep);
        // This is the derivative of (cos, sin), which points counter-clockwise. It is flipped when
        // the sweep is negative.
        return (-Math.Sin(angle) * direction, Math.Cos(angle) * direction);
    }
}
