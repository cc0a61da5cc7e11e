namespace DalveDex.Layout;

/// <summary>
/// Where the control-map inset and the sheet's movable blocks go: a block moved by the user's
/// offsets, kept inside the frame.
/// </summary>
public static class ControlInsetLayout
{
    /// <summary>
    /// <paramref name="rect"/> moved by <paramref name="dxMm"/> across and <paramref name="dyMm"/>
    /// down, then held inside <paramref name="frame"/>: a block wider or taller than the frame is
    /// pinned at the frame's left or top. An unusable block (not drawn) is returned as it is, and
    /// so is any block when the frame itself is unusable.
    /// </summary>
    public static PageRect Offset(PageRect rect, PageRect frame, double dxMm, double dyMm)
    {
        if (!rect.IsUsable)
        {
            return rect;
        }

        double x = rect.X + (double.IsFinite(dxMm) ? dxMm : 0);
        double y = rect.Y + (double.IsFinite(dyMm) ? dyMm : 0);
        if (frame.IsUsable)
        {
            x = Math.Clamp(x, frame.X, Math.Max(frame.X, frame.Right - rect.Width));
            y = Math.Clamp(y, frame.Y, Math.Max(frame.Y, frame.Bottom - rect.Height));
        }

        return rect with { X = x, Y = y };
    }
}
