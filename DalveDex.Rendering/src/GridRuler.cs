namespace DalveDex.Rendering;

/// <summary>Picks a nice round grid interval for a zoom, and formats it as a caption.</summary>
public static class GridRuler
{
    /// <summary>
    /// Ascending order matters: NiceInterval returns the first mantissa that reaches the target, so
    /// sorting keeps the smallest.
    /// </summary>
    private static readonly double[] Mantissas = [1d, 2d, 5d];

    /// <summary>
    /// The smallest 1/2/5×10ⁿ round-metre interval whose grid lines are at least
    /// <paramref name="minimumPixels"/> apart at this zoom — so the coordinate grid stays
    /// readable: a few lines across the viewport, never a thousand. <paramref name="pixelsPerMetre"/>
    /// is the window's <c>Camera.PixelsPerMetre</c>.
    /// </summary>
    public static double NiceInterval(double pixelsPerMetre, double minimumPixels)
    {
        // Zero, negative, NaN or infinite input would send Log10 to NaN or infinity, so a
        // one-metre interval stands in.
        if (!double.IsFinite(pixelsPerMetre) || pixelsPerMetre <= 0d ||
            !double.IsFinite(minimumPixels) || minimumPixels <= 0d)
            return 1d;

        // Example: minimumPixels 40 at 0.3 px/m gives a target of about 133 m, decade 2, and the
        // loop returns 200.
        double target = minimumPixels / pixelsPerMetre;      // metres needed for the target spacing
        double decade = Math.Floor(Math.Log10(target));

        // The smallest round interval at least `target` — the target's decade and the two above it
        // times the 1/2/5 mantissas, so NiceInterval(target) >= target.
        for (double exponent = decade; exponent <= decade + 2; exponent++)
        {
            double scale = Math.Pow(10d, exponent);
            foreach (double mantissa in Mantissas)
            {
                double interval = mantissa * scale;
                if (interval >= target)
                    return interval;
            }
        }

        // Reached only if rounding puts every candidate below target; the decade above still
        // exceeds it.
        return Math.Pow(10d, decade + 3);                    // far out — a safe upper bound
    }

    /// <summary>The interval as a caption: <c>50 m</c>, <c>2 km</c>.</summary>
    public static string FormatInterval(double metres)
    {
        if (metres >= 1000d)
        {
            double kilometres = metres / 1000d;
            // Whole kilometres print bare (2000 gives "2 km"); others keep one decimal (2500 gives
            // "2.5 km").
            return kilometres % 1d == 0 ? $"{kilometres:0} km" : $"{kilometres:0.#} km";
        }

        return metres % 1d == 0 ? $"{metres:0} m" : $"{metres:0.##} m";
    }
}
