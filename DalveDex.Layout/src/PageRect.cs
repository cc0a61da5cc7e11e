namespace DalveDex.Layout;

/// <summary>
/// A rectangle on the print page, in millimetres from the page's top-left corner, <see cref="Y"/>
/// growing downwards, as <see cref="PagePoint"/> measures.
/// </summary>
/// <param name="X">Millimetres from the page's left edge to the rectangle's left edge.</param>
/// <param name="Y">Millimetres from the page's top edge to the rectangle's top edge.</param>
/// <param name="Width">The width, in millimetres.</param>
/// <param name="Height">The height, in millimetres.</param>
public readonly record struct PageRect(double X, double Y, double Width, double Height)
{
    /// <summary>The empty rectangle: no size, at the page origin; never usable.</summary>
    public static PageRect Empty { get; } = default;

    /// <summary>The right edge.</summary>
    public double Right => X + Width;

    /// <summary>The bottom edge.</summary>
    public double Bottom => Y + Height;

    /// <summary>The centre point.</summary>
    public PagePoint Centre => new(X + (Width / 2), Y + (Height / 2));

    /// <summary>The top-left corner.</summary>
    public PagePoint TopLeft => new(X, Y);

    /// <summary>Width over height.</summary>
    public double AspectRatio => Width / Height;

    /// <summary>True when the rectangle has a positive, finite width and height at a finite place.</summary>
    public bool IsUsable =>
        double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Width) && double.IsFinite(Height)
        && Width > 0 && Height > 0;

    /// <summary>The rectangle moved in by <paramref name="all"/> on every side; a negative value grows it.</summary>
    public PageRect Inset(double all) => Inset(all, all, all, all);

    /// <summary>The rectangle moved in by the given amount on each side; a side that would cross its opposite leaves no size.</summary>
    public PageRect Inset(double left, double top, double right, double bottom) =>
        new(X + left, Y + top, Math.Max(0, Width - left - right), Math.Max(0, Height - top - bottom));

    /// <summary>Cuts a band of <paramref name="height"/> off the top (at most the whole height).</summary>
    public (PageRect Top, PageRect Remainder) SplitTop(double height)
    {
        double cut = Math.Clamp(height, 0, Math.Max(0, Height));
        return (new PageRect(X, Y, Width, cut), new PageRect(X, Y + cut, Width, Math.Max(0, Height - cut)));
    }

    /// <summary>Cuts a band of <paramref name="height"/> off the bottom (at most the whole height).</summary>
    public (PageRect Remainder, PageRect Bottom) SplitBottom(double height)
    {
        double cut = Math.Clamp(height, 0, Math.Max(0, Height));
        return (new PageRect(X, Y, Width, Math.Max(0, Height - cut)), new PageRect(X, Bottom - cut, Width, cut));
    }

    /// <summary>Cuts a column of <paramref name="width"/> off the right (at most the whole width).</summary>
    public (PageRect Remainder, PageRect Right) SplitRight(double width)
    {
        double cut = Math.Clamp(width, 0, Math.Max(0, Width));
        return (new PageRect(X, Y, Math.Max(0, Width - cut), Height), new PageRect(Right - cut, Y, cut, Height));
    }

    /// <summary>Whether the point lies inside the rectangle or on its edge.</summary>
    public bool Contains(PagePoint point) =>
        point.X >= X && point.X <= Right && point.Y >= Y && point.Y <= Bottom;

    /// <summary>Whether <paramref name="other"/> lies wholly inside this rectangle, edges included.</summary>
    public bool Contains(PageRect other) =>
        other.X >= X && other.Right <= Right && other.Y >= Y && other.Bottom <= Bottom;

    /// <summary>Whether the two rectangles share some area; rectangles that only touch, or have no size, do not.</summary>
    public bool Intersects(PageRect other) =>
        Math.Min(Right, other.Right) > Math.Max(X, other.X) && Math.Min(Bottom, other.Bottom) > Math.Max(Y, other.Y);
}
