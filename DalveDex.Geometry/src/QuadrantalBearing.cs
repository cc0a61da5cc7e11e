/*
 * Holds a bearing as a quadrant plus an acute angle. ToWholeCircle turns it back into a bearing
 * measured clockwise from north, and ToString writes it as N/S, angle, E/W. Both methods switch on
 * the same four quadrants and throw on any other enum value.
 */
namespace DalveDex.Geometry;

/// <summary>
/// An acute quadrantal (N/S-E/W) bearing.
/// </summary>
public readonly record struct QuadrantalBearing(Quadrant Quadrant, Bearing Angle)
{
    /// <summary>
    /// Converts the quadrantal representation to a whole-circle bearing.
    /// </summary>
    /// <returns>The equivalent bearing measured clockwise from north.</returns>
    public Bearing ToWholeCircle()
    {
        var angle = Angle.Degrees;

        // Each quadrant measures the angle from north or south toward east or west. For example,
        // SouthEast 30° gives 180 - 30 = 150°, and NorthWest 30° gives 360 - 30 = 330°.
        return Quadrant switch
        {
            Quadrant.NorthEast => Bearing.FromDegrees(angle),
            Quadrant.SouthEast => Bearing.FromDegrees(180 - angle),
            Quadrant.SouthWest => Bearing.FromDegrees(180 + angle),
            Quadrant.NorthWest => Bearing.FromDegrees(360 - angle),
            _ => throw new InvalidOperationException($"Unknown quadrant '{Quadrant}'.")
        };
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var (primary, secondary) = Quadrant switch
        {
            Quadrant.NorthEast => ("N", "E"),
            Quadrant.SouthEast => ("S", "E"),
            Quadrant.SouthWest => ("S", "W"),
            Quadrant.NorthWest => ("N", "W"),
            _ => throw new InvalidOperationException($"Unknown quadrant '{Quadrant}'.")
        };

        // The parts come from the acute Angle itself, not from the whole-circle bearing, so
        // degrees stay below 90 in the two-digit field.
        var (degrees, minutes, seconds) = Angle.ToDegreesMinutesSeconds();
        return $"{primary} {degrees:00}° {minutes:00}' {seconds:00.0}\" {secondary}";
    }
}
