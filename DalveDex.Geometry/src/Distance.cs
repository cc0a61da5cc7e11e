namespace DalveDex.Geometry;

/// <summary>
/// A non-negative distance measured in projected horizontal metres.
/// </summary>
public readonly record struct Distance : IComparable<Distance>, IEquatable<Distance>
{
    /// <summary>
    /// The constructor skips validation, so callers must pass a finite, non-negative value.
    /// FromMetres checks this for outside input.
    /// </summary>
    private Distance(double metres)
    {
        Metres = metres;
    }

    /// <summary>
    /// Gets the canonical metre value.
    /// </summary>
    public double Metres { get; }

    /// <summary>
    /// Gets the zero-length distance.
    /// </summary>
    public static Distance Zero => new(0);

    /// <summary>
    /// Gets the distance expressed in kilometres.
    /// </summary>
    public double Kilometres => Metres / 1000;

    /// <summary>
    /// Creates a distance from metres.
    /// </summary>
    /// <param name="metres">The finite, non-negative metre value.</param>
    /// <returns>The validated distance.</returns>
    public static Distance FromMetres(double metres)
    {
        // Infinity and NaN have to be caught here; ThrowIfNegative on the next line passes
        // positive infinity and NaN through.
        if (!double.IsFinite(metres))
        {
            throw new ArgumentOutOfRangeException(nameof(metres), metres, "Distance must be a finite number.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(metres);
        return new Distance(metres);
    }

    /// <summary>Adds two distances.</summary>
    public static Distance operator +(Distance left, Distance right) => new(left.Metres + right.Metres);

    /// <summary>Scales a distance by a finite, non-negative factor.</summary>
    public static Distance operator *(Distance distance, double factor) => FromMetres(distance.Metres * factor);

    /// <inheritdoc cref="op_Addition" />
    public static Distance Add(Distance left, Distance right) => left + right;

    /// <inheritdoc cref="op_Multiply(DalveDex.Geometry.Distance,double)" />
    public static Distance Multiply(Distance distance, double factor) => distance * factor;

    /// <summary>Compares distances by their validated metre values.</summary>
    public static bool operator <(Distance left, Distance right) => left.CompareTo(right) < 0;

    /// <inheritdoc cref="op_LessThan" />
    public static bool operator <=(Distance left, Distance right) => left.CompareTo(right) <= 0;

    /// <inheritdoc cref="op_LessThan" />
    public static bool operator >(Distance left, Distance right) => left.CompareTo(right) > 0;

    /// <inheritdoc cref="op_LessThan" />
    public static bool operator >=(Distance left, Distance right) => left.CompareTo(right) >= 0;

    /// <inheritdoc />
    public int CompareTo(Distance other) => Metres.CompareTo(other.Metres);

    /// <inheritdoc />
    public override string ToString() => $"{Metres:F3} m";
}
