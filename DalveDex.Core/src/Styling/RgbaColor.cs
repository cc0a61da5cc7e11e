using System.Globalization;

namespace DalveDex.Core.Styling;

/// <summary>
/// A colour that carries its own alpha.
/// </summary>
public readonly record struct RgbaColor(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>An opaque <c>#RRGGBB</c> or a <c>#RRGGBBAA</c> value. The leading <c>#</c> is optional.</summary>
    public static RgbaColor Parse(string hex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hex);
        var value = hex.AsSpan().Trim();
        // The # is removed only after trimming, so " #FFAA00 " parses; a doubled ## fails the
        // length check.
        if (value.Length > 0 && value[0] == '#') value = value[1..];
        if (value.Length is not (6 or 8))
            throw new FormatException($"'{hex}' is not a #RRGGBB or #RRGGBBAA colour.");

        // A non-hex digit throws FormatException from byte.Parse, the same exception type as a bad
        // length.
        var r = byte.Parse(value[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var g = byte.Parse(value.Slice(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var b = byte.Parse(value.Slice(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var a = value.Length == 8
            ? byte.Parse(value.Slice(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : (byte)255;

        return new RgbaColor(r, g, b, a);
    }

    public static RgbaColor Black => new(0, 0, 0, 255);
    public static RgbaColor White => new(255, 255, 255, 255);
    public static RgbaColor Transparent => new(0, 0, 0, 0);

    /// <summary>This colour at <paramref name="opacity"/> of its own alpha.</summary>
    public RgbaColor WithOpacity(double opacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(opacity);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(opacity, 1d);
        // Rounded away from zero, so alpha 255 at 0.5 opacity gives 128, not 127.
        return this with { A = (byte)System.Math.Round((double)A * opacity, MidpointRounding.AwayFromZero) };
    }

    /// <summary>WCAG 2.x relative luminance, ignoring alpha.</summary>
    public double RelativeLuminance()
    {
        static double Channel(byte value)
        {
            var linear = value / 255d;
            // Converts sRGB to linear light with the WCAG threshold and exponent; e.g. 128 maps to
            // about 0.216.
            return linear <= 0.03928 ? linear / 12.92 : System.Math.Pow((linear + 0.055) / 1.055, 2.4);
        }

        return (0.2126 * Channel(R)) + (0.7152 * Channel(G)) + (0.0722 * Channel(B));
    }

    /// <summary>
    /// WCAG contrast ratio (1..21).
    /// </summary>
    public static double ContrastRatio(RgbaColor first, RgbaColor second)
    {
        var a = first.RelativeLuminance();
        var b = second.RelativeLuminance();
        var (lighter, darker) = a >= b ? (a, b) : (b, a);
        // The 0.05 offset keeps the ratio finite for pure black: black on white gives
        // (1.05)/(0.05) = 21.
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Approaches Black or White against <paramref name="background"/> until the ratio holds.
    /// <para>Approaching rather than "choosing whichever of black/white contrasts more" keeps a chosen
    /// symbol colour recognisable: a dark orange still reads as orange, merely darker. Alpha is preserved
    /// exactly; contrast is about final pixels and the caller controls coverage.</para>
    /// </summary>
    public RgbaColor WithMinimumContrast(RgbaColor background, double minimumRatio = 3.0)
    {
        // Fully transparent colours are returned unchanged because no pixels are drawn with them.
        if (A == 0 || ContrastRatio(this, background) >= minimumRatio) return this;

        // Against a dark background the colour is lightened, otherwise darkened; dark means white
        // contrasts more with it than black does.
        var target = ContrastRatio(White, background) >= ContrastRatio(Black, background) ? White : Black;
        const int steps = 16;
        for (var i = 1; i <= steps; i++)
        {
            // Sixteen sixteenth-steps, so the first candidate that passes is at most one step past
            // the needed amount.
            var toward = i / (double)steps;
            var candidate = Mix(this, target, toward);
            if (ContrastRatio(candidate, background) >= minimumRatio) return candidate;
        }

        // Reached only if even the full mix fails; the full mix already is the target's RGB with
        // this alpha.
        return target with { A = A };
    }

    /// <summary>Linear mix of RGB; alpha is taken from <paramref name="from"/>.</summary>
    public static RgbaColor Mix(RgbaColor from, RgbaColor to, double amount)
    {
        // Rounded away from zero, so mixing 0 and 255 at 0.5 gives 128.
        static byte Lerp(byte a, byte b, double t) => (byte)System.Math.Round(a + ((b - a) * t), MidpointRounding.AwayFromZero);
        amount = System.Math.Clamp(amount, 0d, 1d);
        return new RgbaColor(Lerp(from.R, to.R, amount), Lerp(from.G, to.G, amount), Lerp(from.B, to.B, amount), from.A);
    }

    /// <summary>The colour as invariant <c>#RRGGBBAA</c> hex.</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"#{R:X2}{G:X2}{B:X2}{A:X2}");
}
