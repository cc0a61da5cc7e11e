using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DalveDex.Geometry;
using Math = System.Math;

namespace DalveDex.Export.Cad;

/// <summary>Raised when a file can neither be identified as DXF/DWG nor read properly.</summary>
public sealed class CadImportException : Exception
{
    /// <summary>Instantiates <see cref="CadImportException"/>.</summary>
    public CadImportException() { }
    
    /// <summary>Instantiates <see cref="CadImportException"/>.</summary>
    /// <param name="message">The exception message.</param>
    public CadImportException(string message) : base(message) { }
    
    /// <summary>Instantiates <see cref="CadImportException"/>.</summary>
    /// <param name="message">The exception message.</param>
    /// <param name="inner">The inner exception.</param>
    public CadImportException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Reads AutoCAD DXF and DWG files.</summary>
public static class CadFileReader
{
    /// <summary>Default chord tolerance, in metres, for arcs, circles and bulges: where a curve cannot be represented
    /// exactly they are approximated within this distance. Agricultural drawings gain nothing from making this
    /// smaller; it just makes bigger polygons.</summary>
    public const double ChordTolerance = 0.001;

    /// <summary>Reads a DXF or DWG file, detecting the format by content rather than extension.</summary>
    public static CadFileContent Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (!File.Exists(path))
        {
            throw new CadImportException($"The file '{path}' does not exist.");
        }

        // Six bytes hold the DWG version code; a file shorter than that leaves zeros, which read
        // as DXF.
        byte[] header = new byte[6];
        using (FileStream stream = OpenShared(path))
        {
            stream.Read(header, 0, header.Length);
        }

        // A DWG starts with "AC10xx" (the version code); a DXF is readable text, normally starting with "0".
        bool isDwg =
            header[0] == (byte)'A' && header[1] == (byte)'C' &&
            char.IsAsciiDigit((char)header[2]);
        try
        {
            return isDwg ? DwgSource.Read(path) : DxfSource.Read(path);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not CadImportException)
        {
            string format = isDwg ? "DWG" : "DXF";
            // Version codes compare as ASCII text, so codes below AC1012 belong to releases before
            // R13.
            string newer = isDwg && string.CompareOrdinal(Encoding.ASCII.GetString(header), "AC1012") < 0
                ? " It is from an AutoCAD version older than R13, which BRIDADEX cannot read; save it as DXF or a " +
                  "newer DWG."
                : " Save it again from your CAD program (DXF or DWG) and try again.";
            throw new CadImportException($"BRIDADEX could not read this {format} file.{newer}", ex);
        }
    }

    /// <summary>Opens a file for reading without blocking CAD programs which keep it open.</summary>
    internal static FileStream OpenShared(string path) => new(
        path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>DXF/DWG $INSUNITS header code -> the unit's name and size in metres. Unspecified/unknown units
    /// return a null size, so the caller leaves the coordinates untouched.</summary>
    public static (double? MetresPerUnit, string UnitName) Units(int insUnits) => insUnits switch
    {
        1 => (0.0254, "Inches"),
        2 => (0.3048, "Feet"),
        3 => (1609.344, "Miles"),
        4 => (0.001, "Millimetres"),
        5 => (0.01, "Centimetres"),
        6 => (1.0, "Metres"),
        7 => (1000.0, "Kilometres"),
        10 => (0.9144, "Yards"),
        14 => (0.1, "Decimetres"),
        21 => (0.3048006096012192, "US survey feet"),
        _ => ((double?)null, insUnits == 0 ? "Unitless" : $"Unit code {insUnits.ToString(CultureInfo.InvariantCulture)}"),
    };

    /// <summary>Chord points along an arc from <paramref name="start"/> to <paramref name="end"/> (counter-clockwise,
    /// radians), both endpoints included. The point count is worked out from <paramref name="tolerance"/>.</summary>
    public static List<Coordinate> Arc(
        double cx, double cy, double r, double start, double end, double tolerance)
    {
        double sweep = end - start;
        // Equal start and end angles mean a full circle, hence <= rather than <; an end below
        // start wraps forward by whole turns.
        while (sweep <= 0)
        {
            sweep += 2 * Math.PI;
        }

        int steps = Segments(r, sweep, tolerance);
        List<Coordinate> points = new(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            // The final point uses end exactly so the arc meets the next entity without drift from
            // accumulated angle arithmetic.
            double angle = i == steps ? end : start + (sweep * i / steps);
            points.Add(new Coordinate(cx + (r * Math.Cos(angle)), cy + (r * Math.Sin(angle)), null));
        }

        return points;
    }

    /// <summary>Segments needed for an arc of <paramref name="sweep"/> radians and radius <paramref name="r"/> to
    /// stay within <paramref name="tolerance"/> metres of the true curve (2 -> straight line ends only).</summary>
    public static int Segments(double r, double sweep, double tolerance)
    {
        // A radius no larger than the tolerance, or a zero or negative tolerance, would make Acos
        // invalid or divide by zero, so the minimum is used.
        if (r <= tolerance || tolerance <= 0)
        {
            return 2;
        }

        // Largest step angle whose chord stays within tolerance of the arc: the sagitta r(1 -
        // cos(step/2)) equals the tolerance. Example: r = 10, tolerance 0.001 gives about 0.0283
        // rad, so a full circle needs 223 segments.
        double maxStep = 2 * Math.Acos(1 - (tolerance / r));
        // At least 2 segments so a curve keeps a midpoint, and at most 4096 so a huge radius or
        // tiny tolerance cannot produce unbounded points.
        return Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) / maxStep), 2, 4096);
    }

    /// <summary>Points along the segment <paramref name="a"/> -> <paramref name="b"/> bulged by
    /// <paramref name="bulge"/> (= tan(θ/4)), including <paramref name="b"/>. A zero bulge is the straight line.
    /// </summary>
    public static IEnumerable<Coordinate> Bulge(Coordinate a, Coordinate b, double bulge, double tolerance)
    {
        if (Math.Abs(bulge) < 1e-12)
        {
            yield return b;
            yield break;
        }

        double theta = 4 * Math.Atan(bulge); // signed included angle; > 0 bulges to the left of a->b
        double dx = b.Easting - a.Easting;
        double dy = b.Northing - a.Northing;
        double chord = Math.Sqrt((dx * dx) + (dy * dy));
        double radius = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
        double midX = (a.Easting + b.Easting) / 2;
        double midY = (a.Northing + b.Northing) / 2;
        // Max guards against a slightly negative value from rounding when the arc is a half
        // circle, where the centre is the chord midpoint.
        double offset = Math.Sqrt(Math.Max(0, (radius * radius) - (chord * chord / 4)));
        // The centre lies left of a->b for a positive bulge; for sweeps over half a turn it lies
        // on the other side of the chord.
        double sign = (bulge > 0 ? 1 : -1) * (Math.Abs(theta) > Math.PI ? -1 : 1);
        double cx = midX - (sign * offset * dy / chord);
        double cy = midY + (sign * offset * dx / chord);
        double startAngle = Math.Atan2(a.Northing - cy, a.Easting - cx);

        int steps = Segments(radius, theta, tolerance);
        for (int i = 1; i <= steps; i++)
        {
            if (i == steps)
            {
                // The last point is b itself rather than a computed one, so consecutive bulge
                // segments join exactly despite rounding.
                yield return b;
            }
            else
            {
                double angle = startAngle + (theta * i / steps);
                yield return new Coordinate(cx + (radius * Math.Cos(angle)), cy + (radius * Math.Sin(angle)), null);
            }
        }
    }

    /// <summary>The chord tolerance in the drawing's own units (coordinates are converted to metres afterwards).
    /// </summary>
    internal static double Tolerance(double? metresPerUnit) => ChordTolerance / (metresPerUnit ?? 1);

    /// <summary>Plain text out of an AutoCAD MText string: formatting codes, braces and escapes removed, and \P
    /// line breaks converted into actual (trimmed) lines.</summary>
    public static string PlainText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // \P must become a newline before format codes are stripped, or the next pattern would
        // consume it as a code.
        string result = text.Replace("\\P", "\n", StringComparison.Ordinal);
        result = Regex.Replace(result, @"\\[A-Za-z][^;\\{}]*;", string.Empty); // format codes, e.g. \H2.5;
        // These toggles take no terminating semicolon, so the previous pattern does not remove
        // them.
        result = Regex.Replace(result, @"\\[LlOoKk]", string.Empty);           // underline/overline/strike toggles
        result = result
            .Replace("{", string.Empty, StringComparison.Ordinal)
            .Replace("}", string.Empty, StringComparison.Ordinal)
            .Replace("%%d", "°", StringComparison.OrdinalIgnoreCase)
            .Replace("%%c", "Ø", StringComparison.OrdinalIgnoreCase)
            .Replace("%%p", "±", StringComparison.OrdinalIgnoreCase);
        // Each line is trimmed separately because removed codes leave stray spaces at line edges.
        return string.Join('\n', result.Split('\n').Select(line => line.Trim())).Trim();
    }
}
