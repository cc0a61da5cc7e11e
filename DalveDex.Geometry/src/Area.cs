namespace DalveDex.Geometry;

/// <summary>
/// Non-negative planar area, stored in square metres.
/// Unit conversions to/from hectares and acres are provided as conveniences.
/// </summary>
public readonly record struct Area : IComparable<Area>
{
    /// <summary>
    /// One hectare is a 100 m by 100 m square, so 2.5 ha is 25,000 m².
    /// </summary>
    private const double SquareMetresPerHectare = 10_000d;
    /// <summary>
    /// The acre factor is exact, so 4046.8564224 m² reads back as exactly 1 acre.
    /// </summary>
    private const double SquareMetresPerAcre = 4046.8564224;

    /// <summary>
    /// Only the factory methods write this field, so any constructed value is finite and
    /// non-negative; default(Area) is zero and also meets that rule.
    /// </summary>
    private readonly double _squareMetres;

    private Area(double squareMetres) => _squareMetres = squareMetres;

    /// <summary>Area expressed in square metres.</summary>
    public double SquareMetres => _squareMetres;

    /// <summary>The zero area.</summary>
    public static Area Zero => new(0);

    /// <summary>Create an area from a non-negative square metre value.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if <paramref name="squareMetres"/> is negative or non-finite.
    /// </exception>
    public static Area FromSquareMetres(double squareMetres)
    {
        // NaN and infinities are rejected first because ThrowIfNegative does not catch NaN, and
        // positive infinity is not negative.
        if (!double.IsFinite(squareMetres))
        {
            throw new ArgumentOutOfRangeException(nameof(squareMetres), squareMetres,
                "Area must be a finite number.");
        }

        // Negative zero passes this check, since -0.0 is not less than zero.
        ArgumentOutOfRangeException.ThrowIfNegative(squareMetres);
        return new Area(squareMetres);
    }

    /// <summary>Create an area from a non-negative hectare value.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if <paramref name="hectares"/> is negative or non-finite.
    /// </exception>
    public static Area FromHectares(double hectares) =>
        FromSquareMetres(hectares * SquareMetresPerHectare);

    /// <summary>Area expressed in hectares.</summary>
    public double Hectares => SquareMetres / SquareMetresPerHectare;

    /// <summary>Area expressed in acres.</summary>
    public double Acres => SquareMetres / SquareMetresPerAcre;

    /// <inheritdoc />
    public static bool operator <(Area left, Area right) => left.CompareTo(right) < 0;

    /// <inheritdoc />
    public static bool operator <=(Area left, Area right) => left.CompareTo(right) <= 0;

    /// <inheritdoc />
    public static bool operator >(Area left, Area right) => left.CompareTo(right) > 0;

    /// <inheritdoc />
    public static bool operator >=(Area left, Area right) => left.CompareTo(right) >= 0;

    /// <inheritdoc />
    public int CompareTo(Area other) => SquareMetres.CompareTo(other.SquareMetres);

    /// <inheritdoc />
    public override string ToString() => $"{SquareMetres:F3} m²";
}
