using DalveDex.Rendering;

namespace DalveDex.Layout.Rendering;

/// <summary>
/// Maps a point on a page, in millimetres from the page's top-left corner, to a point on
/// a screen or onto a printed sheet, with a uniform scale and an offset.
/// </summary>
public sealed class PageTransform
{
    public PageTransform(double pixelsPerMillimetre, double offsetX = 0, double offsetY = 0)
    {
        // A zero or negative scale is rejected, which keeps ToPage from dividing by zero.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelsPerMillimetre);
        PixelsPerMillimetre = pixelsPerMillimetre;
        OffsetX = offsetX;
        OffsetY = offsetY;
    }

    /// <summary>How many device pixels one page millimetre becomes.</summary>
    public double PixelsPerMillimetre { get; }

    /// <summary>Horizontal screen position of the page's left edge.</summary>
    public double OffsetX { get; }

    /// <summary>Vertical screen position of the page's top edge.</summary>
    public double OffsetY { get; }

    /// <summary>
    /// Builds a transform that fits a page wholly inside a surface, centred, with a border.
    /// An unusable page or surface yields an identity-sized transform rather than a degenerate one.
    /// </summary>
    public static PageTransform Fit(PageRect page, ScreenSize surface, double borderPixels = 16)
    {
        if (!page.IsUsable || !surface.IsUsable)
            return new PageTransform(1, 0, 0);

        // A surface smaller than the border still leaves at least one pixel to fit into.
        double availableWidth = Math.Max(1, surface.Width - (2 * borderPixels));
        double availableHeight = Math.Max(1, surface.Height - (2 * borderPixels));
        // The smaller ratio fits both sides; the floor of 1e-6 keeps the constructor from
        // rejecting a result that has underflowed.
        double scale = Math.Min(availableWidth / page.Width, availableHeight / page.Height);
        scale = Math.Max(scale, 1e-6);

        // Centring uses the full surface size, so the border only limits the scale. A 100 by 50 mm
        // page in an 800 by 600 surface with a border of 16 gets a scale of 7.68 and offsets (16,
        // 108).
        double offsetX = (surface.Width - (page.Width * scale)) / 2;
        double offsetY = (surface.Height - (page.Height * scale)) / 2;
        return new PageTransform(scale, offsetX, offsetY);
    }

    /// <summary>A transform that renders a page at an exact resolution with no offset, for printing.</summary>
    public static PageTransform AtResolution(double dotsPerInch)
        => new(PageUnits.PixelsPerMillimetre(dotsPerInch));

    /// <summary>Converts a page point to screen pixels.</summary>
    public ScreenPoint ToScreen(PagePoint point)
        => new(OffsetX + (point.X * PixelsPerMillimetre), OffsetY + (point.Y * PixelsPerMillimetre));

    /// <summary>Converts a length in millimetres to pixels, for stroke widths and text heights.</summary>
    public double ToPixels(double millimetres) => millimetres * PixelsPerMillimetre;

    /// <summary>Converts a page rectangle to a screen position and size.</summary>
    public (ScreenPoint Position, ScreenSize Size) ToScreen(PageRect rect)
        => (ToScreen(rect.TopLeft), new ScreenSize(ToPixels(rect.Width), ToPixels(rect.Height)));

    /// <summary>Converts a screen point back to a page point, for picking and panning.</summary>
    public PagePoint ToPage(ScreenPoint point)
        => new((point.X - OffsetX) / PixelsPerMillimetre, (point.Y - OffsetY) / PixelsPerMillimetre);
}
