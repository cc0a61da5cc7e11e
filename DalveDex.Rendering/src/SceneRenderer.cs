/*
 * Draws a CAD drawing scene in passes that paint over one another: background clear, grid,
 * entities layer by layer, pending geometry under construction, selection rectangle, crosshair,
 * snap marker and scale bar. Entities come from a spatial query over the camera's visible extent
 * and are drawn in drawing.Layers order, then by entity kind within each layer. Polygon, polyline
 * and pending geometry project their vertices into one reusable instance buffer through Project,
 * so each span read from it is only meaningful until the next Project call. Because that buffer is
 * shared instance state, calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Geometry;

namespace DalveDex.Rendering;

/// <summary>Renders CAD drawing scenes onto a drawing surface.</summary>
public sealed class SceneRenderer
{
    /// <summary>
    /// Passed with the camera scale to GridRuler.NiceInterval when choosing the grid line interval.
    /// </summary>
    private const double MinimumGridSpacingPixels = 64d;
    private const double PointSymbolRadius = 3.5d;
    /// <summary>Control-station symbol size, in screen pixels.</summary>
    private const double ControlSymbolSize = 11d;
    /// <summary>
    /// Radius of the ring drawn around a selected plain point, kept outside the 3.5 px point
    /// symbol.
    /// </summary>
    private const double SelectionRingRadius = 7d;
    private const double LabelOffsetPixels = 7d;
    /// <summary>
    /// Passed to GridRuler.NiceInterval when choosing the length the scale bar represents.
    /// </summary>
    private const double ScaleBarTargetPixels = 140d;
    private const double ScaleBarMargin = 16d;
    /// <summary>
    /// An entity whose larger bounds dimension projects to less than this is drawn as a small dot
    /// instead of full geometry.
    /// </summary>
    private const double MinimumDetailPixels = 3d;
    /// <summary>
    /// Required contrast ratio passed to WithMinimumContrast, so layer colours stay readable
    /// against the theme background.
    /// </summary>
    private const double MinimumInkContrast = 3.0d;
    /// <summary>
    /// Scratch array of projected vertices shared by every Project call; it grows on demand and
    /// never shrinks, starting at 64 entries.
    /// </summary>
    private ScreenPoint[] buffer = new ScreenPoint[64];

    public void Render(
        IDrawingSurface surface,
        CadDrawing drawing,
        Camera camera,
        RenderTheme theme,
        SceneRenderOptions options)
    {
        // Every argument is required; options is read throughout the passes below.
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(camera);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(options);

        // The clear runs before the viewport check, so a surface with an unusable viewport is
        // still cleared unless the caller opts out.
        if (!options.SkipBackgroundClear)
        {
            surface.Clear(theme.Background);
        }

        var viewport = camera.Viewport;
        // With an unusable viewport nothing beyond the background is drawn.
        if (!viewport.IsUsable)
        {
            return;
        }

        // The same world window limits both the grid lines and the entity query.
        var visibleWorld = camera.VisibleExtent();

        // HasLayer is checked first so Layer("GRID") is only read when that layer exists; with no
        // GRID layer the grid follows the option alone.
        if (options.ShowGrid && (!drawing.HasLayer("GRID") || drawing.Layer("GRID").IsVisible))
        {
            DrawGrid(surface, camera, theme, visibleWorld);
        }

        // Call order sets stacking: later passes paint over entities, so pending geometry, the
        // selection box and markers stay on top.
        DrawEntities(surface, drawing, camera, theme, options, visibleWorld);

        DrawPendingGeometry(surface, camera, theme, options);

        DrawSelectionRectangle(surface, theme, options);

        if (options.ShowCrosshair && options.Cursor is { } cursor)
        {
            DrawCrosshair(surface, theme, cursor);
        }

        if (options.SnapTarget is { } snapTarget)
        {
            DrawSnapMarker(surface, camera, theme, snapTarget);
        }

        if (options.ShowScaleBar)
        {
            DrawScaleBar(surface, camera, theme);
        }
    }

    private void DrawEntities(
        IDrawingSurface surface,
        CadDrawing drawing,
        Camera camera,
        RenderTheme theme,
        SceneRenderOptions options,
        BoundingBox window)
    {
        // Only entities returned for the visible window are considered; an empty result skips the
        // layer walk entirely.
        var visible = drawing.Query(window);
        if (visible.Count == 0)
        {
            return;
        }

        // Layer order in the drawing decides which layer paints over which, since each layer is
        // drawn completely before the next.
        foreach (var layer in drawing.Layers)
        {
            // Hidden layers are skipped, and so is the GRID layer, whose lines come from DrawGrid
            // instead.
            if (!layer.IsVisible || layer.Name == "GRID")
            {
                continue;
            }

            // The visible list is filtered again for every layer; OrderBy is stable, so entities
            // of the same kind keep their query order.
            foreach (var entity in visible
                .Where(e => e.LayerName == layer.Name)
                .OrderBy(GetEntityZOrder))
            {
                var isSelected = options.Selection.Contains(entity.Id);
                var isHovered = options.Hovered == entity.Id;
                // Entity types not matched by any case are drawn nothing.
                switch (entity)
                {
                    case CadPolygon polygon:
                        DrawPolygon(surface, camera, theme, layer, polygon, isSelected, isHovered);
                        break;

                    case CadPolyline polyline:
                        DrawPolyline(surface, camera, theme, layer, polyline, isSelected, isHovered);
                        break;

                    case CadPoint point:
                        DrawPoint(surface, camera, theme, layer, point, isSelected, isHovered);
                        break;

                    case CadControlPoint control:
                        DrawControlPoint(surface, camera, theme, layer, control, isSelected, isHovered, options);
                        break;

                    case CadControlConnection connection:
                        DrawControlConnection(surface, camera, theme, layer, connection, isSelected, isHovered);
                        break;

                    // Text entities are dropped entirely when point labels are switched off.
                    case CadText text:
                        if (options.ShowPointLabels)
                        {
                            DrawLabel(surface, camera, theme, layer, text);
                        }

                        break;
                }
            }
        }
    }

    private void DrawPolygon(
        IDrawingSurface surface,
        Camera camera,
        RenderTheme theme,
        CadLayer layer,
        CadPolygon polygon,
        bool isSelected,
        bool isHovered)
    {
        // The span views the shared buffer, so it must be used before any later Project call
        // overwrites it.
        var count = Project(camera, polygon.Vertices);
        var points = buffer.AsSpan(0, count);

        // A polygon too small on screen becomes a 2 px dot at its first projected vertex, skipping
        // fill, outline and handles.
        if (IsBelowDetailThreshold(camera, polygon.Bounds))
        {
            surface.DrawCircle(
                points[0],
                2d,
                null,
                layer.EffectiveColour().WithMinimumContrast(theme.Background, MinimumInkContrast));
            return;
        }

        var stroke = HighlightColour(theme, layer, isSelected, isHovered);
        // Selected outlines are 1 px wider than the layer width.
        var width = layer.LineWidth + (isSelected ? 1.0d : 0d);

        // The fill reuses the stroke colour at low opacity, 14% when selected and 6% otherwise, so
        // the highlight colour also tints the interior.
        surface.FillPolygon(points, stroke.WithOpacity(isSelected ? 0.14d : 0.06d));

        surface.DrawPolyline(
            points,
            new StrokeStyle(stroke, width, layer.LineStyle, StrokeCap.Butt),
            closed: true);

        // Each vertex of a selected polygon gets a 6 x 6 px handle centred on it, filled with the
        // background so it hides the outline beneath.
        if (isSelected)
        {
            foreach (var point in points)
            {
                surface.DrawRectangle(
                    new ScreenPoint(point.X - 3, point.Y - 3),
                    new ScreenSize(6, 6),
                    new StrokeStyle(theme.Selection, 1.0, LineStyle.Solid),
                    theme.Background);
            }
        }
    }

    private void DrawPolyline(
        IDrawingSurface surface,
        Camera camera,
        RenderTheme theme,
        CadLayer layer,
        CadPolyline polyline,
        bool isSelected,
        bool isHovered)
    {
        // Same projection and tiny-geometry handling as DrawPolygon, but the line stays open and
        // uses round caps.
        var count = Project(camera, polyline.Vertices);
        var points = buffer.AsSpan(0, count);

        if (IsBelowDetailThreshold(camera, polyline.Bounds))
        {
            surface.DrawCircle(
                points[0],
                2d,
                null,
                layer.EffectiveColour().WithMinimumContrast(theme.Background, MinimumInkContrast));
            return;
        }

        var stroke = HighlightColour(theme, layer, isSelected, isHovered);
        surface.DrawPolyline(
            points,
            new StrokeStyle(stroke, layer.LineWidth + (isSelected ? 1.0d : 0d), layer.LineStyle, StrokeCap.Round),
            closed: false);
    }

    private static void DrawPoint(
        IDrawingSurface surface,
        Camera camera,
        RenderTheme theme,
        CadLayer layer,
        CadPoint point,
        bool isSelected,
        bool isHovered)
    {
        // The point symbol is a 3.5 px background-filled ring with a 1.2 px solid centre dot in
        // the same colour.
        var center = camera.ToScreen(point.Position);
        var stroke = HighlightColour(theme, layer, isSelected, isHovered);
        surface.DrawCircle(center, PointSymbolRadius, new StrokeStyle(stroke, 1.4, LineStyle.Solid), theme.Background);
        surface.DrawCircle(center, 1.2, null, stroke);

        if (isSelected)
        {
            surface.DrawCircle(center, SelectionRingRadius, new StrokeStyle(theme.Selection, 1.5, LineStyle.Solid));
        }
    }

    private static void DrawControlPoint(
        IDrawingSurface surface,
        Camera camera,
        RenderTheme theme,
        CadLayer layer,
        CadControlPoint control,
        bool isSelected,
        bool isHovered,
        SceneRenderOptions options)
    {
        var center = camera.ToScreen(control.Position);
        var stroke = HighlightColour(theme, layer, isSelected, isHovered);

        // The symbol shape comes from the control's SymbolStyle; its line is 0.4 px heavier than
        // the layer width.
        ControlSymbols.Resolve(control.SymbolStyle).Draw(
            surface,
            center,
            ControlSymbolSize,
            stroke,
            theme.Background,
            layer.LineWidth + 0.4d);

        if (isSelected)
        {
            // The 9.9 px selection ring is larger than the 7 px ring used for plain points.
            surface.DrawCircle(center, 9.9d, new StrokeStyle(theme.Selection, 1.5, LineStyle.Solid));
        }

        // Labels need both the global label option and a label mode other than None.
        if (!options.ShowPointLabels || control.LabelMode == ControlLabelMode.None)
        {
            return;
        }

        // Labels take the layer colour rather than the highlight colour, so selecting or hovering
        // a control does not recolour its text.
        var labelColour = layer.EffectiveColour().WithMinimumContrast(theme.Background, MinimumInkContrast);
        var idStyle = new TextStyle(
            labelColour,
            layer.TextSize,
            TextAnchor.Left,
            Bold: true,
            Halo: theme.LabelHalo);
        // The label starts right of and slightly above the symbol centre: with size 11, that is
        // 8.25 px right and 3.85 px up.
        var origin = new ScreenPoint(center.X + ControlSymbolSize * 0.75d, center.Y - ControlSymbolSize * 0.35d);

        surface.DrawText(origin, control.ControlId, idStyle);

        // Extra rows sit below the id, one step apart; with TextSize 10 the step is 10.5, giving
        // rows at +10.5, +21 and +31.5 px.
        if (control.LabelMode is ControlLabelMode.IdAndCoordinates or ControlLabelMode.IdCoordinatesAndElevation)
        {
            var coordinateStyle = idStyle with { Bold = false, Size = layer.TextSize * 0.88d };
            var step = layer.TextSize * 1.05d;

            // Coordinates use three decimals in the current culture, so the decimal separator
            // follows the user's locale, unlike grid labels.
            surface.DrawText(
                new ScreenPoint(origin.X, origin.Y + step),
                control.Position.Easting.ToString("F3", CultureInfo.CurrentCulture),
                coordinateStyle);
            surface.DrawText(
                new ScreenPoint(origin.X, origin.Y + step * 2),
                control.Position.Northing.ToString("F3", CultureInfo.CurrentCulture),
                coordinateStyle);

            // Elevation is drawn only in the elevation mode and only when the position has one;
            // otherwise the row is left out.
            if (control.LabelMode == ControlLabelMode.IdCoordinatesAndElevation && control.Position.Elevation is { } rl)
            {
                surface.DrawText(
                    new ScreenPoint(origin.X, origin.Y + step * 3),
                    rl.ToString("F3", CultureInfo.CurrentCulture),
                    coordinateStyle);
            }
        }
    }

    private static void DrawControlConnection(
        IDrawingSurface surface,
        Camera camera,
        RenderTheme theme,
        CadLayer layer,
        CadControlConnection connection,
        bool isSelected,
        bool isHovered)
    {
        var stroke = HighlightColour(theme, layer, isSelected, isHovered);

        // A solid layer style is turned into dashed so connections read differently from ordinary
        // lines; any other layer style is kept.
        var style = layer.LineStyle == LineStyle.Solid ? LineStyle.Dashed : layer.LineStyle;

        surface.DrawLine(
            camera.ToScreen(connection.From),
            camera.ToScreen(connection.To),
            new StrokeStyle(stroke, layer.LineWidth + (isSelected ? 1.0d : 0d), style, StrokeCap.Round));
    }

    private static void DrawLabel(
        IDrawingSurface surface,
        Camera camera,
        RenderTheme theme,
        CadLayer layer,
        CadText text)
    {
        var anchor = camera.ToScreen(text.Anchor);
        // Centre moves the origin down by a third of the text size (4 px for size 12); Above and
        // Below offset vertically by 7 px plus, for Below, the text size; any other alignment
        // offsets 7 px right and up with left anchoring.
        var (origin, alignment) = text.Alignment switch
        {
            LabelAlignment.Centre => (anchor with { Y = anchor.Y + layer.TextSize / 3 }, TextAnchor.Centre),
            LabelAlignment.Above => (anchor with { Y = anchor.Y - LabelOffsetPixels }, TextAnchor.Centre),
            LabelAlignment.Below => (anchor with { Y = anchor.Y + LabelOffsetPixels + layer.TextSize }, TextAnchor.Centre),
            _ => (new ScreenPoint(anchor.X + LabelOffsetPixels, anchor.Y - LabelOffsetPixels), TextAnchor.Left)
        };

        // The positional arguments set no bold, the text's own rotation and the theme halo.
        surface.DrawText(
            origin,
            text.Text,
            new TextStyle(
                layer.EffectiveColour().WithMinimumContrast(theme.Background, MinimumInkContrast),
                layer.TextSize,
                alignment,
                false,
                text.RotationRadians,
                theme.LabelHalo));
    }

    private static void DrawGrid(
        IDrawingSurface surface,
        Camera camera,
        RenderTheme theme,
        BoundingBox window)
    {
        var interval = GridRuler.NiceInterval(camera.PixelsPerMetre, MinimumGridSpacingPixels);
        // A non-finite or non-positive interval would never advance the loops below, so the grid
        // is skipped instead.
        if (!double.IsFinite(interval) || interval <= 0)
        {
            return;
        }

        var minor = new StrokeStyle(theme.Grid, 1.0, LineStyle.Solid);
        var major = new StrokeStyle(theme.GridMajor, 1.0, LineStyle.Solid);
        var textStyle = new TextStyle(theme.GridLabel, 10, TextAnchor.Left);

        // Starts at the first multiple of the interval at or past the window edge: minimum easting
        // 1234 with interval 100 gives 1300.
        var firstEasting = Math.Ceiling(window.MinEasting / interval) * interval;
        for (var easting = firstEasting; easting <= window.MaxEasting; easting += interval)
        {
            // Only the X of the projected point is used, so the northing passed in does not
            // matter.
            var screenX = camera.ToScreen(new Coordinate(easting, window.MinNorthing)).X;
            // Every fifth interval is major; the tolerance absorbs drift from repeated addition.
            // With interval 100, lines at multiples of 500 are major.
            var isMajor = Math.Abs(Math.IEEERemainder(easting, interval * 5)) < interval / 1000d;
            surface.DrawLine(
                new ScreenPoint(screenX, 0),
                new ScreenPoint(screenX, surface.Size.Height),
                isMajor ? major : minor);

            if (isMajor)
            {
                // Major easting values are labelled along the bottom edge as whole numbers in the
                // invariant culture.
                surface.DrawText(
                    new ScreenPoint(screenX + 4, surface.Size.Height - 6),
                    easting.ToString("F0", CultureInfo.InvariantCulture),
                    textStyle);
            }
        }

        var firstNorthing = Math.Ceiling(window.MinNorthing / interval) * interval;
        for (var northing = firstNorthing; northing <= window.MaxNorthing; northing += interval)
        {
            // Only the Y is used here; the lines span the full surface width.
            var screenY = camera.ToScreen(new Coordinate(window.MinEasting, northing)).Y;
            var isMajor = Math.Abs(Math.IEEERemainder(northing, interval * 5)) < interval / 1000d;
            surface.DrawLine(
                new ScreenPoint(0, screenY),
                new ScreenPoint(surface.Size.Width, screenY),
                isMajor ? major : minor);

            if (isMajor)
            {
                // Major northing values are labelled just above their line at the left edge.
                surface.DrawText(
                    new ScreenPoint(4, screenY - 4),
                    northing.ToString("F0", CultureInfo.InvariantCulture),
                    textStyle);
            }
        }
    }

    private static void DrawCrosshair(IDrawingSurface surface, RenderTheme theme, ScreenPoint cursor)
    {
        // The cursor is already in screen units, so the dashed lines run edge to edge through it
        // with no projection.
        var style = new StrokeStyle(theme.Crosshair, 1.0, LineStyle.Dashed);
        surface.DrawLine(new ScreenPoint(0, cursor.Y), new ScreenPoint(surface.Size.Width, cursor.Y), style);
        surface.DrawLine(new ScreenPoint(cursor.X, 0), new ScreenPoint(cursor.X, surface.Size.Height), style);
    }

    private static void DrawSnapMarker(
        IDrawingSurface surface,
        Camera camera,
        RenderTheme theme,
        Coordinate target)
    {
        var center = camera.ToScreen(target);
        // A 12 x 12 px outline centred on the snapped coordinate, drawn with no fill.
        surface.DrawRectangle(
            new ScreenPoint(center.X - 6, center.Y - 6),
            new ScreenSize(12, 12),
            new StrokeStyle(theme.Snap, 1.6, LineStyle.Solid));
    }

    private void DrawPendingGeometry(IDrawingSurface surface, Camera camera, RenderTheme theme, SceneRenderOptions options)
    {
        // An empty pending list draws nothing, including no rubber band.
        var pending = options.PendingGeometry;
        if (pending.Count == 0)
        {
            return;
        }

        var count = Project(camera, pending);
        var screen = buffer.AsSpan(0, count);
        var style = new StrokeStyle(theme.Measurement, 1.6, LineStyle.Dashed, StrokeCap.Round);

        const double VertexRadius = 3d;
        // A single vertex cannot form a line, so only its vertex marker is drawn; the closed flag
        // is passed straight through.
        if (count >= 2)
        {
            surface.DrawPolyline(screen, style, options.PendingGeometryIsClosed);
        }

        // Every pending vertex gets a background-filled 3 px circle drawn over the dashed path.
        foreach (var point in screen)
        {
            surface.DrawCircle(
                point,
                VertexRadius,
                new StrokeStyle(theme.Measurement, 1.4, LineStyle.Solid),
                theme.Background);
        }

        // The rubber band runs from the last placed vertex to the target and is left out once the
        // shape is closed.
        if (options.RubberBandTarget is { } target && count >= 1 && !options.PendingGeometryIsClosed)
        {
            var last = screen[count - 1];
            var cursor = camera.ToScreen(target);
            surface.DrawLine(last, cursor, new StrokeStyle(theme.Snap, 1.4, LineStyle.Solid));

            // Only a non-empty label is drawn, offset 12 px right and up from the target.
            if (options.RubberBandLabel is { Length: > 0 } band)
            {
                const double labelSize = 11d;
                surface.DrawText(
                    new ScreenPoint(cursor.X + 12, cursor.Y - 12),
                    band,
                    new TextStyle(
                        theme.Snap,
                        labelSize,
                        TextAnchor.Left,
                        Halo: theme.LabelHalo));
            }
        }
    }

    private static void DrawSelectionRectangle(IDrawingSurface surface, RenderTheme theme, SceneRenderOptions options)
    {
        // With no rectangle set the method returns without drawing.
        if (options.SelectionRectangle is not var (start, end))
        {
            return;
        }

        // Normalising the corners gives a positive size whichever way the drag went.
        var x = Math.Min(start.X, end.X);
        var y = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        // A right-to-left drag is a crossing selection and is drawn dashed; left-to-right is
        // solid.
        var crossing = end.X < start.X;

        surface.DrawRectangle(
            new ScreenPoint(x, y),
            new ScreenSize(width, height),
            new StrokeStyle(theme.Selection, 1.0, crossing ? LineStyle.Dashed : LineStyle.Solid),
            theme.Selection.WithOpacity(0.10));
    }

    private static void DrawScaleBar(IDrawingSurface surface, Camera camera, RenderTheme theme)
    {
        var interval = GridRuler.NiceInterval(camera.PixelsPerMetre, ScaleBarTargetPixels);
        var barWidth = camera.MetresToPixels(interval);
        // The bar is skipped if its length is unusable or wider than half the surface: on an 800
        // px surface it may be at most 400 px.
        if (!double.IsFinite(barWidth) || barWidth <= 0 || barWidth > surface.Size.Width / 2)
        {
            return;
        }

        const double height = 10;
        // The bar sits 16 px above the bottom edge and ends 16 px from the right edge.
        var y = surface.Size.Height - ScaleBarMargin;
        // Anchored to the bottom-right corner.
        var x = surface.Size.Width - ScaleBarMargin - barWidth;
        var bar = new StrokeStyle(theme.ScaleBar, 1.4, LineStyle.Solid);

        surface.DrawLine(
            new ScreenPoint(x, y),
            new ScreenPoint(x + barWidth, y),
            bar);
        // End ticks rise 5 px above the bar and drop 3 px below it.
        surface.DrawLine(new ScreenPoint(x, y - height / 2), new ScreenPoint(x, y + 3), bar);
        surface.DrawLine(new ScreenPoint(x + barWidth, y - height / 2), new ScreenPoint(x + barWidth, y + 3), bar);

        // The length label is centred 9 px above the bar.
        surface.DrawText(
            new ScreenPoint(x + barWidth / 2, y - 9),
            GridRuler.FormatInterval(interval),
            new TextStyle(theme.ScaleBar, 10.5, TextAnchor.Centre, Halo: theme.LabelHalo));
    }

    /// <summary>
    /// Selection wins over hover, and both override the layer colour, which is contrast-adjusted
    /// against the background.
    /// </summary>
    private static RgbaColor HighlightColour(
        RenderTheme theme,
        CadLayer layer,
        bool isSelected,
        bool isHovered) => isSelected
            ? theme.Selection
            : isHovered
                ? theme.Hover
                : layer.EffectiveColour().WithMinimumContrast(theme.Background, MinimumInkContrast);

    /// <summary>
    /// The comparison is strict: a larger side that maps to 2 px counts as too small, while exactly
    /// 3 px is drawn in full.
    /// </summary>
    private static bool IsBelowDetailThreshold(Camera camera, BoundingBox bounds)
        => camera.MetresToPixels(Math.Max(bounds.Width, bounds.Height)) < MinimumDetailPixels;

    private int Project(Camera camera, IReadOnlyList<Coordinate> coordinates)
    {
        // Growth at least doubles: a 64-entry buffer given 100 coordinates becomes 128, while 300
        // coordinates make it exactly 300.
        if (buffer.Length < coordinates.Count)
        {
            Array.Resize(ref buffer, Math.Max(coordinates.Count, buffer.Length * 2));
        }

        for (var index = 0; index < coordinates.Count; index++)
        {
            // Entries past the returned count keep stale points from earlier calls, so callers
            // slice to the count.
            buffer[index] = camera.ToScreen(coordinates[index]);
        }

        return coordinates.Count;
    }

    /// <summary>
    /// Drawing order of entities within a layer.
    /// Higher values are drawn on top of lower ones.
    /// </summary>
    /// <returns>
    /// A priority value.
    /// </returns>
    private static int GetEntityZOrder(CadEntity entity) => entity switch
    {
        CadPolygon => 1,
        CadPolyline => 2,
        CadControlConnection => 3,
        CadPoint => 4,
        CadControlPoint => 5,
        CadText => 6,
        _ => 0
    };
}
