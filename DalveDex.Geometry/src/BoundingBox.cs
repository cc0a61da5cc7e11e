using System.Diagnostics.CodeAnalysis;

namespace DalveDex.Geometry;

/// <summary>
/// An axis-aligned rectangular envelope in easting/northing space, used for
/// spatial-index queries such as a selection rectangle or a map view's visible extent.
/// </summary>
public readonly record struct BoundingBox : IEquatable<BoundingBox>
{
    /// <summary>
    /// Private so that the only ways in are FromCorners, FromCoordinates, Expand and Union. Each
    /// one keeps the minimum at or below the maximum, unless an input holds NaN.
    /// </summary>
    private BoundingBox(double minEasting, double minNorthing, double maxEasting, double maxNorthing)
    {
        MinEasting = minEasting;
        MinNorthing = minNorthing;
        MaxEasting = maxEasting;
        MaxNorthing = maxNorthing;
    }

    /// <summary>
    /// Gets the minimum (western) easting.
    /// </summary>
    public double MinEasting { get; }

    /// <summary>
    /// Gets the minimum (southern) northing.
    /// </summary>
    public double MinNorthing { get; }

    /// <summary>
    /// Gets the maximum (eastern) easting.
    /// </summary>
    public double MaxEasting { get; }

    /// <summary>
    /// Gets the maximum (northern) northing.
    /// </summary>
    public double MaxNorthing { get; }

    /// <summary>
    /// Gets the easting extent.
    /// </summary>
    public double Width => MaxEasting - MinEasting;

    /// <summary>
    /// Gets the northing extent.
    /// </summary>
    public double Height => MaxNorthing - MinNorthing;

    /// <summary>
    /// Gets the centre point of the envelope.
    /// </summary>
    public Coordinate Centre => new(MinEasting + (Width / 2), MinNorthing + (Height / 2));

    /// <summary>
    /// Gets a value indicating whether the envelope is a single point: both dimensions have
    /// zero extent.
    /// </summary>
    public bool IsDegenerate => Width <= 0 && Height <= 0;

    /// <summary>
    /// Builds an envelope from two opposite corners, in either order (e.g. a drag anchor and the
    /// current pointer).
    /// </summary>
    public static BoundingBox FromCorners(Coordinate first, Coordinate second) =>
        new(
            Math.Min(first.Easting, second.Easting),
            Math.Min(first.Northing, second.Northing),
            Math.Max(first.Easting, second.Easting),
            Math.Max(first.Northing, second.Northing));

    /// <summary>
    /// Builds the tightest envelope enclosing all of <paramref name="coordinates"/>.
    /// </summary>
    public static BoundingBox FromCoordinates(IEnumerable<Coordinate> coordinates)
    {
        ArgumentNullException.ThrowIfNull(coordinates);

        // Each bound starts at the opposite infinity so the first coordinate replaces it. An empty
        // sequence would leave inverted infinite bounds, which is why the 'any' flag is checked
        // before construction.
        var minEasting = double.PositiveInfinity;
        var minNorthing = double.PositiveInfinity;
        var maxEasting = double.NegativeInfinity;
        var maxNorthing = double.NegativeInfinity;
        var any = false;

        // The sequence is enumerated once, so a one-shot enumerable works. Elevation is ignored.
        foreach (var coordinate in coordinates)
        {
            any = true;
            minEasting = Math.Min(minEasting, coordinate.Easting);
            minNorthing = Math.Min(minNorthing, coordinate.Northing);
            maxEasting = Math.Max(maxEasting, coordinate.Easting);
            maxNorthing = Math.Max(maxNorthing, coordinate.Northing);
        }

        // An empty input throws rather than returning an inverted or zero-size box.
        return any
            ? new BoundingBox(minEasting, minNorthing, maxEasting, maxNorthing)
            : throw new ArgumentException("At least one coordinate is required.", nameof(coordinates));
    }

    /// <summary>
    /// Grows the envelope outward on every side by <paramref name="margin"/> (a tolerance radius or
    /// click-hit buffer, in metres).
    /// </summary>
    public BoundingBox Expand(double margin)
    {
        // A negative margin is refused because it could shrink the box until the minimum passes
        // the maximum.
        ArgumentOutOfRangeException.ThrowIfNegative(margin);
        return new BoundingBox(
            MinEasting - margin,
            MinNorthing - margin,
            MaxEasting + margin,
            MaxNorthing + margin);
    }

    /// <summary>
    /// Determines whether <paramref name="coordinate"/> lies within the envelope (boundary
    /// inclusive, in the plane only — an elevation, if present, is ignored).
    /// </summary>
    public bool Contains(Coordinate coordinate) =>
        coordinate.Easting >= MinEasting && coordinate.Easting <= MaxEasting &&
        coordinate.Northing >= MinNorthing && coordinate.Northing <= MaxNorthing;

    /// <summary>
    /// Returns the smallest envelope enclosing both this one and <paramref name="other"/>.
    /// </summary>
    public BoundingBox Union(BoundingBox other) =>
        new(
            Math.Min(MinEasting, other.MinEasting),
            Math.Min(MinNorthing, other.MinNorthing),
            Math.Max(MaxEasting, other.MaxEasting),
            Math.Max(MaxNorthing, other.MaxNorthing));

    /// <inheritdoc />
    public override string ToString() => $"E {MinEasting:F3}–{MaxEasting:F3}, N {MinNorthing:F3}–{MaxNorthing:F3}";
}
