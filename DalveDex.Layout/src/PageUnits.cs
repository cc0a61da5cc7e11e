namespace DalveDex.Layout;

/// <summary>Converts a page measurement to and from the millimetres the layout math is done in.</summary>
public static class PageUnits
{
    /// <summary>Millimetres per inch, the definition.</summary>
    public const double MillimetresPerInch = 25.4;

    /// <summary>Points per inch, the printers'.</summary>
    public const double PointsPerInch = 72;

    /// <summary><paramref name="value"/> <paramref name="unit"/>s, as millimetres.</summary>
    public static double ToMillimetres(double value, LengthUnit unit)
    {
        // Point conversion: 72 pt is one inch, 25.4 mm, so 1 pt is about 0.3528 mm.
        return unit switch
        {
            LengthUnit.Millimetre => value,
            LengthUnit.Centimetre => value * 10,
            LengthUnit.Metre => value * 1000,
            LengthUnit.Inch => value * MillimetresPerInch,
            LengthUnit.Point => value * MillimetresPerInch / PointsPerInch,
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unknown length unit."),
        };
    }

    /// <summary><paramref name="millimetres"/> expressed in <paramref name="unit"/>s.</summary>
    public static double FromMillimetres(double millimetres, LengthUnit unit)
    {
        // Exact inverse of ToMillimetres for each unit, so a round trip differs only by
        // floating-point error.
        return unit switch
        {
            LengthUnit.Millimetre => millimetres,
            LengthUnit.Centimetre => millimetres / 10,
            LengthUnit.Metre => millimetres / 1000,
            LengthUnit.Inch => millimetres / MillimetresPerInch,
            LengthUnit.Point => millimetres / MillimetresPerInch * PointsPerInch,
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unknown length unit."),
        };
    }

    /// <summary>The pixel scale of <paramref name="dotsPerInch"/> device resolution, in pixels per millimetre.</summary>
    public static double PixelsPerMillimetre(double dotsPerInch)
    {
        // At 300 dpi, 300 / 25.4 is about 11.81 pixels per millimetre.
        return dotsPerInch / MillimetresPerInch;
    }
}
