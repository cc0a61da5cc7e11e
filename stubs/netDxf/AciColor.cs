// Stand-in for netDxf (not served by the package registry): an AutoCAD colour, either an ACI index
// (with ByLayer 256 and ByBlock 0) or a true colour; the index palette is computed from its hue rule.
namespace netDxf;

/// <summary>An entity or layer colour.</summary>
public sealed class AciColor
{
    /// <summary>A true colour; its index is the nearest palette entry.</summary>
    public AciColor(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
        UseTrueColor = true;
        Index = Nearest(r, g, b);
    }

    /// <summary>An index colour: 1–255 the palette, 0 ByBlock, 256 ByLayer.</summary>
    public AciColor(short index)
    {
        if (index is < 0 or > 256)
            throw new ArgumentOutOfRangeException(nameof(index), "A colour index runs from 0 to 256.");
        Index = index;
        (R, G, B) = Palette(index);
    }

    internal static AciColor ByLayer => new(256);
    internal static AciColor ByBlock => new(0);

    public byte R { get; }
    public byte G { get; }
    public byte B { get; }
    public short Index { get; }
    public bool UseTrueColor { get; }
    public bool IsByLayer => !UseTrueColor && Index == 256;
    public bool IsByBlock => !UseTrueColor && Index == 0;

    public System.Drawing.Color ToColor() => System.Drawing.Color.FromArgb(R, G, B);

    /// <summary>A colour from its packed 0xRRGGBB value (group code 420).</summary>
    public static AciColor FromTrueColor(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>The packed 0xRRGGBB value.</summary>
    public static int ToTrueColor(AciColor color)
    {
        ArgumentNullException.ThrowIfNull(color);
        return (color.R << 16) | (color.G << 8) | color.B;
    }

    /// <summary>
    /// RGB of an index: 1–6 the primaries and secondaries, 7 white, 8 and 9 greys; 10–249 run through
    /// 24 hues 15° apart, each in five shades (full, 65 %, 50 %, 30 %, 15 % value), the odd entries at
    /// half saturation; 250–255 step through greys.
    /// </summary>
    private static (byte, byte, byte) Palette(short index)
    {
        switch (index)
        {
            case 0 or 7 or 256: return (255, 255, 255);
            case 1: return (255, 0, 0);
            case 2: return (255, 255, 0);
            case 3: return (0, 255, 0);
            case 4: return (0, 255, 255);
            case 5: return (0, 0, 255);
            case 6: return (255, 0, 255);
            case 8: return (128, 128, 128);
            case 9: return (192, 192, 192);
            case >= 250:
                var grey = (byte)Math.Round(51 + ((index - 250) * 40.8));
                return (grey, grey, grey);
        }

        double hue = ((index / 10) - 1) * 15.0;
        int shade = index % 10;
        double value = new[] { 1.0, 0.65, 0.5, 0.3, 0.15 }[shade / 2];
        double saturation = shade % 2 == 0 ? 1.0 : 0.5;
        return FromHsv(hue, saturation, value);
    }

    private static (byte, byte, byte) FromHsv(double hue, double saturation, double value)
    {
        double c = value * saturation;
        double x = c * (1 - Math.Abs((hue / 60.0 % 2) - 1));
        double m = value - c;
        (double r, double g, double b) = (int)(hue / 60.0) switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        static byte B(double v) => (byte)Math.Round(v * 255);
        return (B(r + m), B(g + m), B(b + m));
    }

    private static short Nearest(byte r, byte g, byte b)
    {
        short best = 7;
        int bestDistance = int.MaxValue;
        for (short i = 1; i <= 255; i++)
        {
            var (pr, pg, pb) = Palette(i);
            int distance = ((pr - r) * (pr - r)) + ((pg - g) * (pg - g)) + ((pb - b) * (pb - b));
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }
}
