using System;
using System.Collections.Generic;
using DalveDex.CRS;
using DalveDex.Geometry;

namespace DalveDex.Desktop.Canvas.Basemap;

public static class TileCoordinates
{
    public const double EarthCircumferenceMeters = 40_075_016.686;
    /// <summary>
    /// The Web Mercator latitude limit where the square world map ends; the tile math below
    /// diverges toward the poles without it.
    /// </summary>
    public const double MaxLatitude = 85.05112878;
    public const double MinLatitude = -85.05112878;
    public const int TileSizePixels = 256;

    public static (int x, int y) LonLatToTile(double lonDeg, double latDeg, int zoom)
    {
        // Above 30 the shift 1 << zoom would overflow an int; 22 keeps the grid well inside.
        zoom = Math.Clamp(zoom, 0, 22);
        lonDeg = Math.Clamp(lonDeg, -180, 180);
        latDeg = Math.Clamp(latDeg, MinLatitude, MaxLatitude);
        var n = 1 << zoom;
        var latRad = latDeg * (Math.PI / 180.0);
        var x = (lonDeg + 180.0) / 360.0 * n;
        // Standard Web Mercator y: 0 at the north edge, n at the south. Example: latitude 0 at
        // zoom 1 gives y = 1.
        var y = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * n;
        // Longitude 180 maps exactly to x = n, one past the last tile, so the clamp pulls it back
        // to n - 1.
        var tileX = Math.Clamp((int)Math.Floor(x), 0, (1 << zoom) - 1);
        var tileY = Math.Clamp((int)Math.Floor(y), 0, (1 << zoom) - 1);
        return (tileX, tileY);
    }

    public static Wgs84Bounds TileToBoundingBox(int tileX, int tileY, int zoom)
    {
        zoom = Math.Clamp(zoom, 0, 22);
        var n = 1 << zoom;
        var minLon = tileX / (double)n * 360.0 - 180.0;
        var maxLon = (tileX + 1) / (double)n * 360.0 - 180.0;

        // Inverse of the y formula: tile row 0 starts at the north limit of about 85.05°.
        var maxLatRad = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * tileY / n)));
        var minLatRad = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * (tileY + 1) / n)));

        var maxLat = maxLatRad * (180.0 / Math.PI);
        var minLat = minLatRad * (180.0 / Math.PI);

        return new Wgs84Bounds(minLon, minLat, maxLon, maxLat);
    }

    /// <summary>
    /// Address the current view from the map's actual scale instead of from
    /// Google's fixed display steps, so a part of the world remains legible
    /// when the user zooms beyond street size. Ground resolution follows
    /// Web Mercator: earth circumference scaled by cos(latitude),
    /// divided by the tile grid width. Zoom 21 is the upper limit used here;
    /// zoom 0 is one tile around the complete world.
    /// </summary>
    public static int CalculateOptimalZoom(double pixelsPerMeter, double centerLatitudeDeg)
    {
        if (pixelsPerMeter <= 0 || double.IsNaN(pixelsPerMeter) || double.IsInfinity(pixelsPerMeter))
        {
            // Non-positive or non-finite scales fall back to zoom 15 rather than failing.
            return 15;
        }

        var latitudeRadians = Math.Clamp(centerLatitudeDeg, MinLatitude, MaxLatitude) * (Math.PI / 180.0);
        // The floor of 0.01 keeps the scale from collapsing near the latitude limits.
        var cosLatitude = Math.Max(0.01, Math.Cos(latitudeRadians));
        // Example: at the equator with 0.01 pixels per metre, 40 075 016 × 0.01 / 256 ≈ 1565, and
        // log2 gives zoom 11.
        var targetMetersPerTilePixel = EarthCircumferenceMeters * cosLatitude * pixelsPerMeter / TileSizePixels;
        if (targetMetersPerTilePixel <= 1.0)
        {
            // A map scale coarser than one tile pixel per world tile pixel is served from zoom 0.
            return 0;
        }

        return Math.Clamp((int)Math.Round(Math.Log2(targetMetersPerTilePixel)), 0, 21);
    }

    /// <summary>
    /// Returns a list of (x, y, zoom) tuples visible within the given projected extent.
    /// Chooses a zoom level appropriately constrained by maxTiles to prevent network flood and UI lag.
    /// </summary>
    public static IReadOnlyList<(int x, int y, int zoom)> GetVisibleTiles(BoundingBox visibleExtent, TransformationPlan planToWgs84, double pixelsPerMeter, int maxTiles = 48)
    {
        ArgumentNullException.ThrowIfNull(planToWgs84);
        if (visibleExtent.IsDegenerate || !planToWgs84.IsAvailable)
        {
            // An unusable extent or transform yields no tiles rather than throwing.
            return Array.Empty<(int, int, int)>();
        }

        var corners = new[]
        {
            planToWgs84.Transform(new CrsCoordinate(visibleExtent.MinEasting, visibleExtent.MinNorthing)),
            planToWgs84.Transform(new CrsCoordinate(visibleExtent.MaxEasting, visibleExtent.MinNorthing)),
            planToWgs84.Transform(new CrsCoordinate(visibleExtent.MaxEasting, visibleExtent.MaxNorthing)),
            planToWgs84.Transform(new CrsCoordinate(visibleExtent.MinEasting, visibleExtent.MaxNorthing))
        };
        // All four corners are used because a projected rectangle need not stay rectangular in
        // longitude and latitude.
        var minLon = Math.Min(Math.Min(corners[0].X, corners[1].X), Math.Min(corners[2].X, corners[3].X));
        var maxLon = Math.Max(Math.Max(corners[0].X, corners[1].X), Math.Max(corners[2].X, corners[3].X));
        var minLat = Math.Min(Math.Min(corners[0].Y, corners[1].Y), Math.Min(corners[2].Y, corners[3].Y));
        var maxLat = Math.Max(Math.Max(corners[0].Y, corners[1].Y), Math.Max(corners[2].Y, corners[3].Y));
        var viewportLatitude = (minLat + maxLat) / 2.0;
        var zoom = CalculateOptimalZoom(pixelsPerMeter, viewportLatitude);

        // Tile rows grow southward, so the north-west corner gives the minimum row and column.
        var (minX, minY) = LonLatToTile(minLon, maxLat, zoom);
        var (maxX, maxY) = LonLatToTile(maxLon, minLat, zoom);

        var width = maxX - minX + 1;
        var height = maxY - minY + 1;

        // Protect against network overflow: dynamically reduce zoom (0-22 Quadkey scale) if bounding area is too wide
        while (width * height > maxTiles && zoom > 0)
        {
            zoom--;
            var (newMinX, newMinY) = LonLatToTile(minLon, maxLat, zoom);
            var (newMaxX, newMaxY) = LonLatToTile(maxLon, minLat, zoom);
            minX = newMinX; minY = newMinY; maxX = newMaxX; maxY = newMaxY;
            width = maxX - minX + 1;
            height = maxY - minY + 1;
        }

        // Capacity is at least 1 so an unexpected zero-size result still allocates.
        var result = new List<(int x, int y, int zoom)>(Math.Max(1, width * height));
        for (var ty = minY; ty <= maxY; ty++)
        {
            for (var tx = minX; tx <= maxX; tx++)
            {
                result.Add((tx, ty, zoom));
            }
        }

        return result;
    }
}
