using System.Diagnostics.CodeAnalysis;

namespace DalveDex.Geometry;

/// <summary>
/// A two-dimensional projected coordinate with an optional elevation.
/// </summary>
public readonly record struct Coordinate(double Easting, double Northing, double? Elevation = null)
{
    /// <summary>
    /// Gets a value indicating whether elevation is present.
    /// </summary>
    public bool HasElevation => Elevation is not null;

    /// <summary>
    /// Gets a value indicating whether both projected coordinates, and the elevation if present,
    /// are finite numbers.
    /// </summary>
    public bool IsValid => double.IsFinite(Easting) && double.IsFinite(Northing) &&
        (Elevation is null || double.IsFinite(Elevation.Value));

    /// <summary>
    /// Returns the same planar coordinate with elevation removed.
    /// </summary>
    /// <returns>A coordinate with no elevation.</returns>
    public Coordinate WithoutElevation() => this with { Elevation = null };

    /// <summary>
    /// Returns a new coordinate translated by the supplied deltas.
    /// </summary>
    /// <param name="deltaEasting">Eastward change in projected units.</param>
    /// <param name="deltaNorthing">Northward change in projected units.</param>
    /// <returns>The translated coordinate.</returns>
    public Coordinate Offset(double deltaEasting, double deltaNorthing) =>
        this with { Easting = Easting + deltaEasting, Northing = Northing + deltaNorthing };

    /// <summary>
    /// Determines whether another coordinate lies within a non-negative coincidence tolerance.
    /// </summary>
    /// <param name="other">The coordinate to compare.</param>
    /// <param name="tolerance">The inclusive planar tolerance in projected units.</param>
    /// <returns><see langword="true"/> if the coordinates are coincident; otherwise <see langword="false"/>.</returns>
    public bool IsCoincidentWith(Coordinate other, double tolerance = 0)
    {
        // The squared distance is compared with the squared tolerance, which avoids a square root.
        // For example, offsets of 3 and 4 against a tolerance of 5 give 25 <= 25, so they are
        // coincident. Elevation plays no part.
        ArgumentOutOfRangeException.ThrowIfNegative(tolerance);
        var deltaEasting = Easting - other.Easting;
        var deltaNorthing = Northing - other.Northing;
        return (deltaEasting * deltaEasting) + (deltaNorthing * deltaNorthing) <= tolerance * tolerance;
    }

    /// <inheritdoc />
    public override string ToString() =>
        Elevation is { } elevation
            ? $"E {Easting:F3}, N {Northing:F3}, Z {elevation:F3}"
            : $"E {Easting:F3}, N {Northing:F3}";
}
