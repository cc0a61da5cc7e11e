// Stand-in for netDxf (not served by the package registry): the table records written to and read
// from the TABLES section (LAYER, LTYPE, STYLE).
namespace netDxf.Tables;

/// <summary>A drawing layer.</summary>
public sealed class Layer
{
    public Layer(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    /// <summary>Layer "0", which every drawing has.</summary>
    public static Layer Default => new("0");

    public string Name { get; }
    public AciColor Color { get; set; } = new(7);
    internal Linetype Linetype { get; set; } = Linetype.Continuous;
    internal Lineweight Lineweight { get; set; } = Lineweight.Default;
}

/// <summary>One element of a linetype's dash pattern.</summary>
public abstract class LinetypeSegment
{
    private protected LinetypeSegment(double length) => Length = length;

    /// <summary>Positive a dash, negative a gap, zero a dot.</summary>
    public double Length { get; }
}

/// <summary>A plain dash, gap or dot.</summary>
public sealed class LinetypeSimpleSegment(double length) : LinetypeSegment(length);

/// <summary>A named dash pattern.</summary>
public sealed class Linetype
{
    public Linetype(string name, IEnumerable<LinetypeSegment> segments, string description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(segments);
        Name = name;
        Segments = [.. segments];
        Description = description ?? string.Empty;
    }

    internal Linetype(string name) : this(name, [], string.Empty) { }

    public string Name { get; }
    public IReadOnlyList<LinetypeSegment> Segments { get; }
    internal string Description { get; }

    internal static Linetype ByLayer => new("ByLayer");
    internal static Linetype ByBlock => new("ByBlock");
    public static Linetype Continuous => new("Continuous", [], "Solid line");

    // ISO lengths in millimetres: dashes 12.7, gaps 6.35.
    public static Linetype Dashed => new("Dashed", Pattern(12.7, -6.35), "Dashed __ __ __ __");
    public static Linetype Dot => new("Dot", Pattern(0.0, -6.35), "Dot . . . . . .");
    public static Linetype DashDot => new("DashDot", Pattern(12.7, -6.35, 0.0, -6.35), "Dash dot __ . __ .");

    private static IEnumerable<LinetypeSegment> Pattern(params double[] lengths)
        => lengths.Select(l => new LinetypeSimpleSegment(l));
}

[Flags]
public enum FontStyle
{
    Regular = 0,
    Bold = 1,
    Italic = 2,
}

/// <summary>A text style naming a TrueType family (written as the style's ACAD extended data).</summary>
public sealed class TextStyle
{
    public TextStyle(string name, string fontFamily, FontStyle style)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        FontFamilyName = fontFamily ?? string.Empty;
        FontStyle = style;
    }

    internal static TextStyle Default => new("Standard", "Arial", FontStyle.Regular);

    public string Name { get; }
    public string FontFamilyName { get; }
    public FontStyle FontStyle { get; }
}
