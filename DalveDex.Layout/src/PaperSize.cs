namespace DalveDex.Layout;

/// <summary>A sheet of paper by name, measured by its short and long sides in millimetres.</summary>
/// <param name="Name">The name it is offered under, e.g. "A3".</param>
/// <param name="ShortSideMillimetres">The shorter side, in millimetres.</param>
/// <param name="LongSideMillimetres">The longer side, in millimetres.</param>
public sealed record PaperSize(string Name, double ShortSideMillimetres, double LongSideMillimetres)
{
    public static PaperSize A4 { get; } = new("A4", 210, 297);

    public static PaperSize A3 { get; } = new("A3", 297, 420);

    public static PaperSize A2 { get; } = new("A2", 420, 594);

    public static PaperSize A1 { get; } = new("A1", 594, 841);

    public static PaperSize A0 { get; } = new("A0", 841, 1189);

    public static PaperSize Letter { get; } = new("Letter", 215.9, 279.4);

    public static PaperSize Legal { get; } = new("Legal", 215.9, 355.6);

    /// <summary>The named sheets offered for printing, smallest ISO sheet first. A custom size is not among them.</summary>
    public static IReadOnlyList<PaperSize> Offered { get; } = [A4, A3, A2, A1, A0, Letter, Legal];

    /// <summary>The offered sheet of that name (case ignored), or <see langword="null"/>.</summary>
    public static PaperSize? FromName(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : Offered.FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A sheet of any size; the two sides may be given in either order.</summary>
    public static PaperSize Custom(string name, double shortSide, double longSide, LengthUnit unit = LengthUnit.Millimetre)
    {
        double a = PageUnits.ToMillimetres(shortSide, unit);
        double b = PageUnits.ToMillimetres(longSide, unit);
        return new PaperSize(name, Math.Min(a, b), Math.Max(a, b));
    }

    /// <summary>The whole sheet as a page rectangle at the origin: landscape puts the long side across, anything else reads portrait.</summary>
    public PageRect Bounds(PageOrientation orientation) =>
        orientation == PageOrientation.Landscape
            ? new PageRect(0, 0, LongSideMillimetres, ShortSideMillimetres)
            : new PageRect(0, 0, ShortSideMillimetres, LongSideMillimetres);
}

/// <summary>The clear margins round a sheet, in millimetres, side by side in the order <see cref="PageRect.Inset(double, double, double, double)"/> takes them.</summary>
public sealed record PageMargins(double Left, double Top, double Right, double Bottom)
{
    /// <summary>Ten millimetres all round.</summary>
    public static PageMargins Default { get; } = new(10, 10, 10, 10);

    /// <summary>The part of <paramref name="page"/> inside the margins.</summary>
    public PageRect Apply(PageRect page) => page.Inset(Left, Top, Right, Bottom);
}
