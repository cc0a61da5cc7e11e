using System.Collections.ObjectModel;
using System.Globalization;

namespace DalveDex.Layout;

/// <summary>A drawing scale expressed as its denominator: a scale of <c>1:denominator</c> means one page millimetre represents <c>denominator</c> millimetres on the ground.</summary>
public readonly record struct PlanScale : IComparable<PlanScale>
{
    private PlanScale(double denominator)
    {
        Denominator = denominator;
    }

    /// <summary>The scale as a ratio: a page millimetre represents this many ground millimetres.</summary>
    public double Denominator { get; }

    /// <summary>The conventional drafting scales, in ascending order.</summary>
    public static IReadOnlyList<int> StandardDenominators { get; } = new ReadOnlyCollection<int>([50, 100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000]);

    /// <summary>Creates a scale from its denominator, such that a <c>1:denominator</c> scale is <paramref name="denominator"/> ground millimetres per page millimetre.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The denominator isn't a positive, finite number.</exception>
    public static PlanScale FromDenominator(double denominator)
    {
        // NaN, infinities, zero and negatives are all rejected, so every scale the methods below
        // see has a positive, finite denominator.
        if (!double.IsFinite(denominator) || denominator <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(denominator), denominator, "A scale denominator must be a positive number.");
        }

        return new PlanScale(denominator);
    }

    /// <summary>Converts a ground distance, in metres, to its printed size on the page in millimetres.</summary>
    public double GroundToPage(double groundMetres) => (groundMetres * 1000) / Denominator;

    /// <summary>Converts a printed page distance, in millimetres, back to its real ground size in metres.</summary>
    public double PageToGround(double pageMillimetres) => pageMillimetres * Denominator / 1000;

    /// <summary>The smallest "round" drawing scale whose denominator is at least <paramref name="requiredDenominator"/> - i.e. the most detailed standard-round scale that still fits everything in.</summary>
    /// <remarks>"Round" means a scale from the 1·2·2.5·5-per-decade series (1:100, 1:250, 1:500, 1:2000, 1:5000, …); a non-positive or non-finite input is treated as 1:1, the most detailed scale.</remarks>
    public static PlanScale NextRoundScale(double requiredDenominator)
    {
        if (!double.IsFinite(requiredDenominator) || requiredDenominator <= 0)
        {
            return FromDenominator(1);
        }

        // For example, a required 1063 gives exponent 3, so the candidates run 1000, 2000, 2500,
        // 5000 and the method returns 1:2000.
        double exponent = Math.Floor(Math.Log10(requiredDenominator));
        // Scan the multipliers from the required denominator's own decade through two above it, taking the first that fits; failing that, one more decade up.
        for (double e = exponent; e <= exponent + 2; e++)
        {
            double factor = Math.Pow(10, e);
            foreach (double multiplier in (double[])[1, 2, 2.5, 5])
            {
                double denominator = multiplier * factor;
                // The 1e-9 tolerance lets a requirement that falls a hair above a round value,
                // through floating-point error, still match that value.
                if (denominator >= requiredDenominator - 1e-9)
                {
                    return FromDenominator(denominator);
                }
            }
        }

        return FromDenominator(Math.Pow(10, exponent + 3));
    }

    /// <inheritdoc/>
    public int CompareTo(PlanScale other) => Denominator.CompareTo(other.Denominator);

    /// <inheritdoc/>
    public static bool operator <(PlanScale left, PlanScale right) => left.CompareTo(right) < 0;

    /// <inheritdoc/>
    public static bool operator <=(PlanScale left, PlanScale right) => left.CompareTo(right) <= 0;

    /// <inheritdoc/>
    public static bool operator >(PlanScale left, PlanScale right) => left.CompareTo(right) > 0;

    /// <inheritdoc/>
    public static bool operator >=(PlanScale left, PlanScale right) => left.CompareTo(right) >= 0;

    /// <summary>Renders the scale as CAD title blocks do (<c>"1:100"</c>, <c>"1:106.2"</c> for a non-integral denominator).</summary>
    public override string ToString() =>
        Denominator % 1 == 0
            ? $"1:{Denominator.ToString("F0", CultureInfo.InvariantCulture)}"
            : $"1:{Denominator.ToString("F1", CultureInfo.InvariantCulture)}";
}
