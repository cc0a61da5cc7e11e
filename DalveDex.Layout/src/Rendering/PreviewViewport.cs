using DalveDex.Rendering;

namespace DalveDex.Layout.Rendering;

/// <summary>The interactive page preview's zoom and pan, separated from the widget so it tests
/// without toolkit state.</summary>
/// <remarks>The sheet is fitted until the user zooms or pans; percent is real paper per screen
/// inch (96 DPI). Zoom holds the point under the cursor still.</remarks>
public sealed class PreviewViewport
{
    /// <summary>Minimum preview zoom, as a percent of paper size, so a sheet can never vanish.</summary>
    public const double MinimumPercent = 5;

    /// <summary>Maximum preview zoom, as a percent of paper size.</summary>
    public const double MaximumPercent = 3200;

    /// <summary>Multiplicative zoom step for one wheel notch or one button click.</summary>
    public const double Step = 1.2;

    /// <summary>Screen pixels per real paper millimetre at "100%": 96 screen pixels per inch /
    /// 25.4 mm per inch.</summary>
    private const double ScreenPixelsPerMillimetre = 96.0 / PageUnits.MillimetresPerInch;

    /// <summary>True until the user zooms or pans, so resizing keeps the sheet fitted.</summary>
    public bool IsFit { get; private set; } = true;

    /// <summary>
    /// Only meaningful once IsFit is false; while the sheet is fitted these hold stale values and
    /// Transform ignores them.
    /// </summary>
    private double scale;
    private double offsetX;
    private double offsetY;

    /// <summary>The transform to draw through: the live one if the user has touched the view,
    /// otherwise the fit for this page and viewport (which tracks resizes).</summary>
    public PageTransform Transform(PageRect page, ScreenSize view)
    {
        if (IsFit) return PageTransform.Fit(page, view);
        return new PageTransform(scale, offsetX, offsetY);
    }

    /// <summary>Zoom percent (screen-inch convention).</summary>
    public double Percent(PageRect page, ScreenSize view) =>
        Transform(page, view).PixelsPerMillimetre / ScreenPixelsPerMillimetre * 100;

    /// <summary>Zoom by <paramref name="factor"/> keeping the paper point under the
    /// <paramref name="cursor"/> screen position fixed.</summary>
    public void ZoomAt(ScreenPoint cursor, double factor, PageRect page, ScreenSize view)
    {
        var t = Transform(page, view);
        // The anchor is taken before the scale changes, so solving screen = page * scale + offset
        // for the new offset keeps that paper point under the cursor.
        var anchor = t.ToPage(cursor);
        // The clamped scale is stored, so at a zoom limit the factor is partly or wholly dropped
        // but the anchor point still stays put.
        var newScale = Clamp(t.PixelsPerMillimetre * factor);
        scale = newScale;
        offsetX = cursor.X - anchor.X * newScale;
        offsetY = cursor.Y - anchor.Y * newScale;
        IsFit = false;
    }

    /// <summary>One zoom step in, about the view's centre.</summary>
    public void ZoomIn(PageRect page, ScreenSize view) => ZoomAt(Centre(view), Step, page, view);

    /// <summary>One zoom step out, about the view's centre.</summary>
    public void ZoomOut(PageRect page, ScreenSize view) => ZoomAt(Centre(view), 1 / Step, page, view);

    /// <summary>Zoom to an exact percent (screen-inch convention), about the view's centre.</summary>
    public void ZoomTo(double percent, PageRect page, ScreenSize view)
    {
        // The step is a ratio to the current scale, so ZoomAt can keep the view's centre fixed; at
        // 100% the target is 96 / 25.4, about 3.78 pixels per millimetre.
        var current = Transform(page, view).PixelsPerMillimetre;
        var target = Clamp(percent / 100d * ScreenPixelsPerMillimetre);
        ZoomAt(Centre(view), target / current, page, view);
    }

    /// <summary>Zoom so <paramref name="region"/> (page millimetres) fills the view, taking the
    /// scale from PageTransform.Fit pointed at the region and centring the region in the view.</summary>
    public void ZoomToRegion(PageRect region, ScreenSize view)
    {
        // An empty region or view would give a degenerate fit, so the call leaves the view as it
        // was.
        if (!region.IsUsable || !view.IsUsable) return;
        var t = PageTransform.Fit(region, view);
        // The fit scale is clamped, so a tiny region can stop at 3200% and come out smaller than
        // the view, still centred.
        scale = Clamp(t.PixelsPerMillimetre);
        offsetX = view.Width / 2 - (region.X + region.Width / 2) * scale;
        offsetY = view.Height / 2 - (region.Y + region.Height / 2) * scale;
        IsFit = false;
    }

    /// <summary>Shift the sheet by a screen-pixel delta.</summary>
    public void Pan(double dx, double dy, PageRect page, ScreenSize view)
    {
        var t = Transform(page, view);
        // The current transform, fitted or live, is copied into the fields before the shift, so
        // the first pan starts from the sheet exactly as it was on screen.
        scale = t.PixelsPerMillimetre;
        offsetX = t.OffsetX + dx;
        offsetY = t.OffsetY + dy;
        IsFit = false;
    }

    /// <summary>Back to the fitted sheet.</summary>
    public void Fit() => IsFit = true;

    /// <summary>The view's centre as a screen point.</summary>
    private static ScreenPoint Centre(ScreenSize view) => new(view.Width / 2, view.Height / 2);

    /// <summary>Clamp to the sane range, expressed in pixels per millimetre.</summary>
    private static double Clamp(double pixelsPerMillimetre) =>
        Math.Clamp(pixelsPerMillimetre,
            MinimumPercent / 100d * ScreenPixelsPerMillimetre,
            MaximumPercent / 100d * ScreenPixelsPerMillimetre);
}
