using System.Globalization;

namespace DalveDex.CRS;

/// <summary>Unit of a Nigeria National Origin (NNO) northing or easting.</summary>
public enum NnoUnit
{
    /// <summary>Foot of 0.3047972654 metre (the NNO grid unit).</summary>
    Feet,

    /// <summary>Metres.</summary>
    Metres
}

/// <summary>
/// Result of converting a Nigeria National Origin coordinate: the UTM
/// northing and easting, plus the NNO input expressed in metres.
/// </summary>
public readonly record struct NnoUtm(
    double Northing, double Easting, double NnoNorthingMetres, double NnoEastingMetres)
{
    /// <summary>Easting,Northing exactly as it is typed into a CAD command box.</summary>
    public string EastingNorthingText =>
        string.Create(CultureInfo.InvariantCulture, $"{Easting:F3},{Northing:F3}");
}

public static class NigeriaNationalOrigin
{
    /// <summary>Foot-to-metre factor of the NNO grid.</summary>
    public const double FeetToMetres = 0.3047972654;

    // Polynomial conversion: coordinates are scaled by 1e-05, combined with
    // the coefficients below, and the result unscaled by 100000.
    private const double Scale = 1e-05;
    private const double Unscale = 100000;
    private const double NorthingOffset = 4.418170164;
    private const double EastingOffset = 4.358579129;
    private const double A = 0.99924418;
    private const double B = 0.001827346;
    private const double C = 0.000205042;
    private const double D = 0.000000869;

    /// <summary>
    /// Sanity bound on the grid values in metres, so a mis-typed value is
    /// rejected instead of being converted.
    /// </summary>
    public const double MaximumMagnitude = 10_000_000;

    /// <summary>
    /// Converts an NNO northing/easting to UTM.
    /// </summary>
    public static NnoUtm ToUtm(double northing, double easting, NnoUnit unit)
    {
        var factor = unit == NnoUnit.Feet ? FeetToMetres : 1.0;
        var nnoNorthing = northing * factor;
        var nnoEasting = easting * factor;

        // The bound is checked after conversion to metres, so feet input may be about 3.28 times
        // larger in number.
        if (!double.IsFinite(nnoNorthing) || System.Math.Abs(nnoNorthing) > MaximumMagnitude)
        {
            throw new ArgumentOutOfRangeException(nameof(northing), northing, "The northing is not a usable number.");
        }
        if (!double.IsFinite(nnoEasting) || System.Math.Abs(nnoEasting) > MaximumMagnitude)
        {
            throw new ArgumentOutOfRangeException(nameof(easting), easting, "The easting is not a usable number.");
        }

        // The scaling keeps the polynomial terms small. For example, 500000 m becomes 5.0.
        var n = nnoNorthing * Scale;
        var e = nnoEasting * Scale;
        // term1 and term2 are the real and imaginary parts of (e + i*n) squared. The C and D terms
        // therefore form a second-order complex polynomial.
        var term1 = (e * e) - (n * n);
        var term2 = 2 * e * n;
        // If the input is zero, the result is just the offsets times 100000, which gives northing
        // 441817.0164 and easting 435857.9129.
        var utmNorthing = (NorthingOffset + (A * n) + (B * e) + (C * term2) + (D * term1)) * Unscale;
        var utmEasting = (EastingOffset + (A * e) - (B * n) + (C * term1) - (D * term2)) * Unscale;
        return new NnoUtm(utmNorthing, utmEasting, nnoNorthing, nnoEasting);
    }

    /// <summary>Reads a typed NNO value: grouping commas and spaces are tolerated.</summary>
    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Only commas and plain spaces are stripped, so input that uses a comma as the decimal
        // mark changes its value. For example, "1,5" is read as 15.
        var cleaned = text.Trim().Replace(",", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);
        // Overflowing text such as "1e400" parses to infinity and is rejected here.
        return double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }
}
