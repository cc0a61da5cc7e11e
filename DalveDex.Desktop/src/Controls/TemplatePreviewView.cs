/*
 * A WPF control that draws a sheet template's page with Skia into a reused bitmap, then overlays
 * cut guide, rulers, grid, highlight, design-instrument geometry and drag feedback with WPF
 * drawing. Each render stores the page transform in shown and the page rectangle in page, and the
 * mouse handlers use both to turn screen points into paper-normal coordinates (0..1 of the placed
 * paper). Left-button input takes one of three paths: design pointer events in design mode, a
 * rubber-band region in draw mode, or a two-point gesture in tool mode. The middle button pans and
 * the wheel zooms through PreviewViewport. Until the first render with a template, shown is null
 * and no pointer input is converted.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Layout.Templates;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;

namespace DalveDex.Desktop.Controls;

/// <summary>Renders a sheet template on its page; drag a rectangle to draw a map region.</summary>
public sealed class TemplatePreviewView : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes a new template trigger a redraw.
    /// </summary>
    public static readonly DependencyProperty TemplateProperty =
        DependencyProperty.Register(nameof(Template), typeof(SheetTemplate), typeof(TemplatePreviewView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The change callback switches the cursor to a crosshair when draw mode turns on and back to
    /// the default when it turns off; it does not request a redraw.
    /// </summary>
    public static readonly DependencyProperty IsDrawModeProperty =
        DependencyProperty.Register(nameof(IsDrawMode), typeof(bool), typeof(TemplatePreviewView), new PropertyMetadata(false, (d, e) => ((TemplatePreviewView)d).Cursor = (bool)e.NewValue ? Cursors.Cross : null));

    public static readonly DependencyProperty HighlightProperty =
        DependencyProperty.Register(nameof(Highlight), typeof(Rect?), typeof(TemplatePreviewView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default of 0 is below the threshold of 1, so the grid starts hidden.
    /// </summary>
    public static readonly DependencyProperty GridMillimetresProperty =
        DependencyProperty.Register(nameof(GridMillimetres), typeof(double), typeof(TemplatePreviewView),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Not registered with AffectsRender, so toggling it does not redraw by itself; the Highlight
    /// check in OnRender reads it on the next render.
    /// </summary>
    public static readonly DependencyProperty IsDesignModeProperty =
        DependencyProperty.Register(nameof(IsDesignMode), typeof(bool), typeof(TemplatePreviewView), new PropertyMetadata(false));

    /// <summary>
    /// Like Handles, Guides and Marquee, these are paper-normal values that OnRender maps to the
    /// screen through At.
    /// </summary>
    public static readonly DependencyProperty SelectionBoxesProperty =
        DependencyProperty.Register(nameof(SelectionBoxes), typeof(IReadOnlyList<Rect>), typeof(TemplatePreviewView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HandlesProperty =
        DependencyProperty.Register(nameof(Handles), typeof(IReadOnlyList<Point>), typeof(TemplatePreviewView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GuidesProperty =
        DependencyProperty.Register(nameof(Guides), typeof(IReadOnlyList<Rect>), typeof(TemplatePreviewView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MarqueeProperty =
        DependencyProperty.Register(nameof(Marquee), typeof(Rect?), typeof(TemplatePreviewView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public TemplatePreviewView()
    {
        // Clipping keeps a zoomed or panned page inside the control, and focusability lets the
        // Focus call in the left-button handler succeed.
        ClipToBounds = true;
        Focusable = true;
    }

    /// <summary>The paper-normal position (0..1 of the page) under the on-screen <paramref name="point" />,
    /// or <c>null</c> outside the paper.</summary>
    public Point? PaperPosition(Point point)
    {
        // Reads shown once, so the null check and the conversion use the same transform.
        var resolved = shown;
        if (resolved is null || Template is not { } template)
        {
            return null;
        }

        // Maps to page units, then normalises against the placed paper. Example: if the placed
        // paper starts at 0 with width 297 and the point maps to 148.5, X is 0.5.
        var paper = resolved.ToPage(new ScreenPoint(point.X, point.Y));
        var placed = template.PlacedOn(page);
        var relative = new Point((paper.X - placed.X) / placed.Width, (paper.Y - placed.Y) / placed.Height);
        // Both bounds are inclusive, so a point exactly on the paper edge still yields a position.
        return relative.X is >= 0 and <= 1 && relative.Y is >= 0 and <= 1 ? relative : null;
    }

    /// <summary>All page geometry announced by the active design instrument.</summary>
    public IReadOnlyList<Rect> SelectionBoxes { get => (IReadOnlyList<Rect>?)GetValue(SelectionBoxesProperty)!; set => SetValue(SelectionBoxesProperty, value); }
    public IReadOnlyList<Point> Handles { get => (IReadOnlyList<Point>?)GetValue(HandlesProperty)!; set => SetValue(HandlesProperty, value); }
    /// <summary>
    /// Each guide Rect is drawn as a line from its top-left corner to its bottom-right corner.
    /// </summary>
    public IReadOnlyList<Rect> Guides { get => (IReadOnlyList<Rect>?)GetValue(GuidesProperty)!; set => SetValue(GuidesProperty, value); }
    public Rect? Marquee { get => (Rect?)GetValue(MarqueeProperty); set => SetValue(MarqueeProperty, value); }

    /// <summary>When set, a drag outside draw mode raises <see cref="Gesture" /> with its two endpoints.</summary>
    public bool IsToolMode { get; set; }

    /// <summary>Explicit pointer input for the design instruments. The preview retains no design state.</summary>
    public event EventHandler<DesignPointer>? DesignPointerChanged;

    /// <summary>When set, left-button input on the paper is forwarded as design pointer events.</summary>
    public bool IsDesignMode { get => (bool)GetValue(IsDesignModeProperty); set => SetValue(IsDesignModeProperty, value); }

    /// <summary>
    /// Unlike PaperPosition, returns points outside 0..1, so a design drag keeps reporting
    /// positions past the paper edge; it is null only before a render or without a template.
    /// </summary>
    private Point? Paper(Point at)
    {
        var resolved = shown;
        if (resolved is null || Template is not { } template)
        {
            return null;
        }

        var placed = template.PlacedOn(page);
        var paper = resolved.ToPage(new ScreenPoint(at.X, at.Y));
        return new Point((paper.X - placed.X) / placed.Width, (paper.Y - placed.Y) / placed.Height);
    }

    /// <summary>Paper grid spacing in millimetres; a value below 1 hides the grid.</summary>
    public double GridMillimetres { get => (double)GetValue(GridMillimetresProperty); set => SetValue(GridMillimetresProperty, value); }

    /// <summary>The template being designed.</summary>
    public SheetTemplate? Template { get => (SheetTemplate?)GetValue(TemplateProperty); set => SetValue(TemplateProperty, value); }

    /// <summary>When set, a drag defines a region and raises <see cref="RegionDrawn" />.</summary>
    public bool IsDrawMode { get => (bool)GetValue(IsDrawModeProperty); set => SetValue(IsDrawModeProperty, value); }

    /// <summary>A region's rectangle in paper-normal coordinates, drawn dashed and highlighted so the
    /// selected region is unambiguous even when it is a thin band surrounded by other regions.</summary>
    public Rect? Highlight { get => (Rect?)GetValue(HighlightProperty); set => SetValue(HighlightProperty, value); }

    /// <summary>Raised with the dragged rectangle in paper-normal coordinates (0..1 of the page).</summary>
    public event EventHandler<Rect>? RegionDrawn;

    /// <summary>Raised with a tool drag's two paper-normal endpoints, for the legacy frame tools
    /// that still operate on two points.</summary>
    public event EventHandler<(Point First, Point Second)>? Gesture;

    /// <summary>Renders the template into an offscreen Skia image, for the library thumbnails. The
    /// snapshot carries placeholder content only, no user data.</summary>
    public static BitmapSource Thumbnail(SheetTemplate template, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Pbgra32 matches Skia's Bgra8888 with premultiplied alpha, so Skia can write straight
        // into the bitmap's memory without conversion.
        var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
        // The back buffer must stay locked while the Skia surface points at it.
        bitmap.Lock();
        try
        {
            using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), bitmap.BackBuffer, bitmap.BackBufferStride);
            surface.Canvas.Clear(new SKColor(230, 232, 236));
            // No transform is passed, so Paint fits the page with an 8-pixel margin; the transform
            // and page outputs are not needed here.
            Paint(surface.Canvas, template, new ScreenSize(width, height), true, out _, out _);

            // Flush writes pending Skia drawing into the buffer before the dirty rectangle is
            // marked and the lock released.
            surface.Canvas.Flush();
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            bitmap.Unlock();
        }

        // Freezing makes the bitmap immutable and usable from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Fits the page to the control, resetting zoom and pan.</summary>
    public void FitPage() { viewport.Fit(); InvalidateVisual(); }
    /// <summary>
    /// Holds zoom and pan; OnRender asks it for the page transform every frame, and FitPage, the
    /// wheel and the middle-button drag change it.
    /// </summary>
    private readonly PreviewViewport viewport = new();

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var position = e.GetPosition(this);
        // One wheel notch (Delta 120) zooms by Step, two notches by Step squared, and a notch the
        // other way by 1/Step, anchored at the pointer.
        viewport.ZoomAt(new ScreenPoint(position.X, position.Y), Math.Pow(PreviewViewport.Step, e.Delta / 120.0), page, new ScreenSize(ActualWidth, ActualHeight));
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Transform from the last successful render, used to convert mouse positions; it keeps its old
    /// value when a render returns early.
    /// </summary>
    private PageTransform? shown;
    /// <summary>
    /// Page rectangle in millimetres from the last render, used with PlacedOn to normalise
    /// coordinates.
    /// </summary>
    private PageRect page;
    /// <summary>
    /// Screen point where a draw or tool drag started; null when no such drag is active.
    /// </summary>
    private Point? dragFrom;
    private Point dragTo;
    /// <summary>
    /// True between a design-mode press and its release, so moves are forwarded as design events.
    /// </summary>
    private bool designing;
    /// <summary>
    /// Reallocated only when the control's pixel size changes.
    /// </summary>
    private WriteableBitmap? renderBuffer;

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        base.OnRender(drawingContext);
        // The sizes are floored to at least 1 pixel, but rendering below 2 pixels returns early
        // before they are used.
        var screenWidth = Math.Max(1, (int)ActualWidth);
        var screenHeight = Math.Max(1, (int)ActualHeight);
        var currentTemplate = Template;
        if (currentTemplate is null || ActualWidth < 2 || ActualHeight < 2)
        {
            return;
        }

        // One backing store at the control’s size, with the Skia surface pointed straight
        // at its memory: every pan and zoom frame draws the page into a reused bitmap and writes it
        // straight to the window, so an interaction costs the drawing and nothing else.
        if (renderBuffer is null || renderBuffer.PixelWidth != screenWidth || renderBuffer.PixelHeight != screenHeight)
        {
            renderBuffer = new WriteableBitmap(screenWidth, screenHeight, 96, 96, PixelFormats.Pbgra32, null);
        }

        var buffer = renderBuffer;
        buffer.Lock();
        try
        {
            using (var surface = SKSurface.Create(new SKImageInfo(screenWidth, screenHeight, SKColorType.Bgra8888, SKAlphaType.Premul), buffer.BackBuffer, buffer.BackBufferStride))
            {
                surface.Canvas.Clear(new SKColor(42, 46, 53));
                // The viewport supplies the transform for the page in millimetres, and Paint
                // writes the transform and page rectangle back into the fields the mouse handlers
                // read.
                Paint(surface.Canvas, currentTemplate, new ScreenSize(screenWidth, screenHeight), true, out shown, out page, viewport.Transform(new(0, 0, currentTemplate.PaperWidthMillimetres, currentTemplate.PaperHeightMillimetres), new ScreenSize(screenWidth, screenHeight)));
                surface.Canvas.Flush();
            }

            buffer.AddDirtyRect(new Int32Rect(0, 0, screenWidth, screenHeight));
        }
        finally
        {
            buffer.Unlock();
        }

        // Drawn after Unlock, so WPF sees the finished pixels.
        drawingContext.DrawImage(buffer, new Rect(0, 0, screenWidth, screenHeight));

        var resolved = shown;
        if (resolved is null)
        {
            return;
        }

        // At turns a paper-normal point into a screen point. Example: across 0.5 on placed paper
        // at X 0 with width 297 becomes page X 148.5, which the transform then maps to the screen.
        var paper = currentTemplate.PlacedOn(page);
        Point At(double across, double down)
        {
            var screen = resolved.ToScreen(new PagePoint(paper.X + (across * paper.Width), paper.Y + (down * paper.Height)));
            return new Point(screen.X, screen.Y);
        }

        // Template cut guide 10 mm inside the page.
        var guide = new Pen(Brushes.LightSlateGray, 0.6) { DashStyle = DashStyles.Dash };
        // 10 mm is converted to a fraction of each paper dimension, for example 10/297 ≈ 0.034
        // across a 297 mm width.
        drawingContext.DrawRectangle(null, guide, new Rect(At(10 / currentTemplate.PaperWidthMillimetres, 10 / currentTemplate.PaperHeightMillimetres), At(1 - (10 / currentTemplate.PaperWidthMillimetres), 1 - (10 / currentTemplate.PaperHeightMillimetres))));

        // Paper ruler every 50 mm along the top and left edges.
        for (var mm = 0.0; mm <= currentTemplate.PaperWidthMillimetres; mm += 50)
        {
            // Labels start at 0 mm; on a 297 mm width they read 0 to 250 mm, six labels placed 14
            // pixels above the top edge.
            var tick = At(mm / currentTemplate.PaperWidthMillimetres, 0);
            drawingContext.DrawText(
                new FormattedText(mm.ToString("0", CultureInfo.InvariantCulture) + " mm", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, Brushes.LightGray, VisualTreeHelper.GetDpi(this).PixelsPerDip),
                new Point(tick.X, tick.Y - 14));
        }

        // The left ruler starts at 50 so the 0 label is not drawn twice at the corner; its labels
        // sit 25 pixels left of the edge.
        for (var mm = 50.0; mm <= currentTemplate.PaperHeightMillimetres; mm += 50)
        {
            var tick = At(0, mm / currentTemplate.PaperHeightMillimetres);
            drawingContext.DrawText(
                new FormattedText(mm.ToString("0", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, Brushes.LightGray, VisualTreeHelper.GetDpi(this).PixelsPerDip),
                new Point(tick.X - 25, tick.Y));
        }

        // Paper grid: a line every second grid step across the whole page.
        if (GridMillimetres >= 1)
        {
            var grid = new Pen(new SolidColorBrush(Color.FromArgb(28, 0, 90, 200)), 0.5);
            // Lines are spaced at twice the grid step, so GridMillimetres 5 gives a line every 10
            // mm; the threshold of 1 also keeps a zero step from looping without advancing.
            for (var x = 0.0; x <= currentTemplate.PaperWidthMillimetres; x += GridMillimetres * 2)
            {
                drawingContext.DrawLine(grid, At(x / currentTemplate.PaperWidthMillimetres, 0), At(x / currentTemplate.PaperWidthMillimetres, 1));
            }

            for (var y = 0.0; y <= currentTemplate.PaperHeightMillimetres; y += GridMillimetres * 2)
            {
                drawingContext.DrawLine(grid, At(0, y / currentTemplate.PaperHeightMillimetres), At(1, y / currentTemplate.PaperHeightMillimetres));
            }
        }

        // The selected region is highlighted only outside design mode.
        if (Highlight is { } region && !IsDesignMode)
        {
            drawingContext.DrawRectangle(null, new Pen(Brushes.OrangeRed, 1.5) { DashStyle = DashStyles.Dash }, new Rect(At(region.X, region.Y), At(region.Right, region.Bottom)));
        }

        // The design instrument's selection boxes, handles, guides and marquee.
        var selectionPen = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x90, 0xFF)), 1.2) { DashStyle = DashStyles.Dash };
        // The getters can return null when the property is unset, so an empty collection stands
        // in.
        foreach (var box in SelectionBoxes ?? [])
        {
            drawingContext.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(24, 0x1E, 0x90, 0xFF)),
                selectionPen,
                new Rect(At(box.X, box.Y), At(box.Right, box.Bottom)));
        }

        foreach (var handle in Handles ?? [])
        {
            var at = At(handle.X, handle.Y);
            // Handles are fixed 7×7-pixel squares centred on the point, the same size at every
            // zoom level.
            drawingContext.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x90, 0xFF)), 1.2), new Rect(at.X - 3.5, at.Y - 3.5, 7, 7));
        }

        var guidePen = new Pen(Brushes.Magenta, 1) { DashStyle = DashStyles.Dot };
        foreach (var line in Guides ?? [])
        {
            drawingContext.DrawLine(guidePen, At(line.X, line.Y), At(line.Right, line.Bottom));
        }

        if (Marquee is { } area)
        {
            drawingContext.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(30, 0x1E, 0x90, 0xFF)),
                new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x90, 0xFF)), 1),
                new Rect(At(area.X, area.Y), At(area.Right, area.Bottom)));
        }

        // Drag feedback is in screen coordinates; tool mode adds a line between the endpoints, and
        // both modes show the rectangle.
        if (dragFrom is { } start)
        {
            if (IsToolMode)
            {
                drawingContext.DrawLine(new Pen(Brushes.OrangeRed, 1.2), start, dragTo);
            }

            drawingContext.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(40, 0x00, 0xA0, 0x50)),
                new Pen(Brushes.LimeGreen, 1.5),
                new Rect(start, dragTo));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseLeftButtonDown(e);
        Focus();
        // Design mode takes precedence unless draw mode is also on, in which case the press starts
        // a region drag instead.
        if (IsDesignMode && !IsDrawMode && Paper(e.GetPosition(this)) is { } at)
        {
            designing = true;
            _ = CaptureMouse();
            // Shift at the moment of the press counts: the modifier set when the Move event fires can
            // only ever hold a key that was already down.
            DesignPointerChanged?.Invoke(this, new DesignPointer(
                DesignPointerKind.Down, at, (Keyboard.Modifiers & ModifierKeys.Shift) != 0));
            e.Handled = true;
            return;
        }

        // Without a rendered transform, the release could not convert the drag, so no drag starts.
        if ((IsDrawMode || IsToolMode) && shown is not null)
        {
            // Both endpoints start at the press point, so the rubber band begins with zero size.
            dragFrom = dragTo = e.GetPosition(this);
            _ = CaptureMouse();
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseMove(e);
        // A middle-button pan takes precedence over design and drag moves.
        if (panStart is { } previous)
        {
            var position = e.GetPosition(this);
            // Pans by the delta since the previous move, then stores the new position so each step
            // moves only by the increment.
            viewport.Pan(position.X - previous.X, position.Y - previous.Y, page, new ScreenSize(ActualWidth, ActualHeight));
            panStart = position;
            InvalidateVisual();
            return;
        }

        if (designing && Paper(e.GetPosition(this)) is { } at)
        {
            // Move events report Shift as false; only the Down event carries the modifier.
            DesignPointerChanged?.Invoke(this, new DesignPointer(DesignPointerKind.Move, at, false));
            return;
        }

        if (dragFrom is not null)
        {
            dragTo = e.GetPosition(this);
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseLeftButtonUp(e);
        // Capture is released even when the release point cannot be converted, in which case no Up
        // event is raised.
        if (designing)
        {
            designing = false;
            ReleaseMouseCapture();
            if (Paper(e.GetPosition(this)) is { } at)
            {
                DesignPointerChanged?.Invoke(this, new DesignPointer(DesignPointerKind.Up, at, false));
            }

            return;
        }

        if (dragFrom is not Point start || shown is not { } resolved)
        {
            return;
        }

        if (Template is not { } template)
        {
            return;
        }

        // Clearing the drag before invalidating stops the next render from drawing the rubber
        // band.
        dragFrom = null;
        ReleaseMouseCapture();
        var paper = template.PlacedOn(page);
        var firstPaper = resolved.ToPage(new ScreenPoint(start.X, start.Y));
        var secondPaper = resolved.ToPage(new ScreenPoint(dragTo.X, dragTo.Y));
        if (IsToolMode && !IsDrawMode)
        {
            InvalidateVisual();
            // Gesture endpoints are not clamped and can lie outside 0..1.
            Gesture?.Invoke(this, (new Point((firstPaper.X - paper.X) / paper.Width, (firstPaper.Y - paper.Y) / paper.Height), new Point((secondPaper.X - paper.X) / paper.Width, (secondPaper.Y - paper.Y) / paper.Height)));
            return;
        }

        // Paper-normal rectangle, clipped to the page.
        var x0 = Math.Clamp((Math.Min(firstPaper.X, secondPaper.X) - paper.X) / paper.Width, 0, 1);
        var x1 = Math.Clamp((Math.Max(firstPaper.X, secondPaper.X) - paper.X) / paper.Width, 0, 1);
        var y0 = Math.Clamp((Math.Min(firstPaper.Y, secondPaper.Y) - paper.Y) / paper.Height, 0, 1);
        var y1 = Math.Clamp((Math.Max(firstPaper.Y, secondPaper.Y) - paper.Y) / paper.Height, 0, 1);
        InvalidateVisual();
        // Drags under 0.5% of the paper in either direction, about 1.5 mm on a 297 mm width, raise
        // no event, so a plain click draws nothing.
        if (x1 - x0 > 0.005 && y1 - y0 > 0.005)
        {
            RegionDrawn?.Invoke(this, new Rect(x0, y0, x1 - x0, y1 - y0));
        }
    }

    /// <summary>
    /// Screen position of the last middle-button pan step; null when not panning.
    /// </summary>
    private Point? panStart;

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.ChangedButton == MouseButton.Middle)
        {
            // Capture keeps move events arriving when the pointer leaves the control mid-pan.
            panStart = e.GetPosition(this);
            _ = CaptureMouse();
            e.Handled = true;
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton == MouseButton.Middle)
        {
            panStart = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Redraws after a resize so the render buffer is reallocated at the new size.
        InvalidateVisual();
    }

    /// <summary>
    /// Builds the page rectangle from the template's millimetres, uses the chosen transform or fits
    /// the page with an 8-pixel margin, paints white paper, then the template with placeholder
    /// fields, then region outlines when showRegions is set; both callers here pass true.
    /// </summary>
    private static void Paint(SKCanvas canvas, SheetTemplate template, ScreenSize size, bool showRegions, out PageTransform transform, out PageRect page, PageTransform? chosen = null)
    {
        page = new PageRect(0, 0, template.PaperWidthMillimetres, template.PaperHeightMillimetres);
        transform = chosen ?? PageTransform.Fit(page, size, 8);
        using var surface = new SkiaDrawingSurface(canvas, size);
        var (topLeft, pageSizeOnScreen) = transform.ToScreen(page);
        surface.DrawRectangle(topLeft, pageSizeOnScreen, null, RgbaColor.Parse("#FFFFFF"));

        // Placeholder content only—real project values must never reach a saved template (sensitivity).
        SheetTemplateRenderer.Draw(surface, transform, template, page, TemplateFields.Placeholders(), RgbaColor.Parse("#1414E6"), placeholders: showRegions);

        if (!showRegions)
        {
            return;
        }

        foreach (var region in template.Regions)
        {
            // Each region is mapped into page units, then to the screen, so outlines follow zoom
            // and pan.
            var (position, regionSize) = transform.ToScreen(template.ToPage(region, page));
            // Drawing areas are outlined in green and all other kinds in orange. Unnamed regions are
            // labelled by their kind.
            var color = region.Kind == TemplateRegionKind.DrawingArea ? RgbaColor.Parse("#00A050") : RgbaColor.Parse("#E07000");
            surface.DrawRectangle(position, regionSize, new StrokeStyle(color, 1.5), null);
            // The label sits 3 pixels right of and 12 pixels below the region's top-left corner,
            // inside the outline.
            surface.DrawText(new ScreenPoint(position.X + 3, position.Y + 12), region.Name.Length > 0 ? region.Name : region.Kind.ToString(), new TextStyle(color, 11));
        }
    }
}
