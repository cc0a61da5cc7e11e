/*
 * Draws the chosen sheet of a plan document with Skia into a WriteableBitmap and turns left-button
 * gestures into page-millimetre events. Each frame keeps its page-to-screen transform in shown,
 * and PageAt maps pointer positions back through it, so input before the first drawn frame is
 * ignored. A press records its page point and the edit mode of that moment. Moves past three
 * pixels raise that mode's event with the offset from the press, and the release raises the
 * matching completed event. Wheel, middle-button pan and the zoom methods all change one viewport
 * through Zoomed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalveDex.Core.Styling;
using DalveDex.Desktop.ViewModels;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;

namespace DalveDex.Desktop.Controls;

/// <summary>A drag on the sheet from where the button went down to where the pointer is, in page millimetres.</summary>
public readonly record struct PageDrag(PagePoint From, PagePoint To);

/// <summary>
/// Shows one sheet of a plan document as it will print, with zoom and pan. A left-button drag
/// moves the element the edit mode names (a drag on the control map outside any move mode moves
/// the map); a click in pick mode reports the page point.
/// </summary>
public sealed class PlanPreviewView : FrameworkElement
{
    public static readonly DependencyProperty DocumentProperty =
        DependencyProperty.Register(nameof(Document), typeof(PlanDocument), typeof(PlanPreviewView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SheetIndexProperty =
        DependencyProperty.Register(nameof(SheetIndex), typeof(int), typeof(PlanPreviewView),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Each of the two cursor callbacks sets the cursor from its own value only, so whichever
    /// property changed last decides the cursor.
    /// </summary>
    public static readonly DependencyProperty EditModeProperty =
        DependencyProperty.Register(nameof(EditMode), typeof(PlanEditMode), typeof(PlanPreviewView),
            new PropertyMetadata(PlanEditMode.None, (d, e) => ((PlanPreviewView)d).Cursor =
                (PlanEditMode)e.NewValue == PlanEditMode.None ? null : Cursors.SizeAll));

    /// <summary>
    /// Repaints when a different list is assigned; a change inside the same list object does not
    /// trigger a repaint.
    /// </summary>
    public static readonly DependencyProperty HighlightRegionsProperty =
        DependencyProperty.Register(nameof(HighlightRegions), typeof(IReadOnlyList<PageRect>), typeof(PlanPreviewView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsPickingProperty =
        DependencyProperty.Register(nameof(IsPicking), typeof(bool), typeof(PlanPreviewView),
            new PropertyMetadata(false, (d, e) => ((PlanPreviewView)d).Cursor = (bool)e.NewValue ? Cursors.Cross : null));

    /// <summary>
    /// The zoom and pan state, shared by rendering and by every mouse handler.
    /// </summary>
    private readonly PreviewViewport viewport = new();
    /// <summary>
    /// Reused between frames while the control's pixel size stays the same.
    /// </summary>
    private WriteableBitmap? renderBuffer;
    /// <summary>
    /// The transform of the last frame drawn, or null when the last render drew nothing; PageAt
    /// returns null while it is null.
    /// </summary>
    private PageTransform? shown;
    /// <summary>
    /// The last middle-button position while panning, null otherwise.
    /// </summary>
    private Point? panStart;
    /// <summary>
    /// The screen point of the left press; it is set from press to release, and the release handler
    /// does nothing without it.
    /// </summary>
    private Point? pressed;
    private PagePoint pressedPage;
    /// <summary>
    /// Taken at the press, so changing EditMode during a drag does not send the rest of it
    /// elsewhere; it is None while picking.
    /// </summary>
    private PlanEditMode pressedMode;
    /// <summary>
    /// Whether the press fell inside a usable key plan on the sheet, decided at the press only.
    /// </summary>
    private bool onControlMap;
    /// <summary>
    /// Set once the press has moved three pixels and kept until release, so a drag that returns to
    /// its start is still a drag.
    /// </summary>
    private bool dragging;

    public PlanPreviewView()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    /// <summary>The document whose sheet is shown.</summary>
    public PlanDocument? Document { get => (PlanDocument?)GetValue(DocumentProperty); set => SetValue(DocumentProperty, value); }

    /// <summary>The sheet shown, from 0; clamped to the document's sheets.</summary>
    public int SheetIndex { get => (int)GetValue(SheetIndexProperty); set => SetValue(SheetIndexProperty, value); }

    /// <summary>Which element a left-button drag moves.</summary>
    public PlanEditMode EditMode { get => (PlanEditMode)GetValue(EditModeProperty); set => SetValue(EditModeProperty, value); }

    /// <summary>Page rectangles outlined over the sheet.</summary>
    public IReadOnlyList<PageRect>? HighlightRegions { get => (IReadOnlyList<PageRect>?)GetValue(HighlightRegionsProperty); set => SetValue(HighlightRegionsProperty, value); }

    /// <summary>When set, a click raises <see cref="PagePicked"/> instead of starting a move.</summary>
    public bool IsPicking { get => (bool)GetValue(IsPickingProperty); set => SetValue(IsPickingProperty, value); }

    /// <summary>Each carries the total page-millimetre offset since its drag started.</summary>
    public event EventHandler<Vector>? ParcelDragged;
    public event EventHandler<Vector>? ControlMapDragged;
    public event EventHandler<Vector>? ScaleBarDragged;
    public event EventHandler<Vector>? TitleBlockDragged;
    public event EventHandler<Vector>? LegTableDragged;
    public event EventHandler<Vector>? ReferenceDragged;

    /// <summary>
    /// Raised on release, and only when the press became a drag.
    /// </summary>
    public event EventHandler? ParcelDragCompleted;
    public event EventHandler? ControlMapDragCompleted;
    public event EventHandler? ScaleBarDragCompleted;
    public event EventHandler? TitleBlockDragCompleted;
    public event EventHandler? LegTableDragCompleted;
    public event EventHandler? ReferenceDragCompleted;

    /// <summary>A click in pick mode, at its page point.</summary>
    public event EventHandler<PagePoint>? PagePicked;

    /// <summary>Outside the move modes: the press, each move and the release of a drag on the sheet.</summary>
    public event EventHandler<PagePoint>? AnnotationDragStarted;
    /// <summary>
    /// Carry the press point and the current point rather than an offset.
    /// </summary>
    public event EventHandler<PageDrag>? AnnotationDragged;
    public event EventHandler<PageDrag>? AnnotationDragEnded;

    public event EventHandler? ZoomChanged;

    /// <summary>Whether the sheet is fitted to the view (no zoom or pan since).</summary>
    public bool IsFitted => viewport.IsFit;

    /// <summary>The zoom as a percent of real paper size.</summary>
    public double ZoomPercent => viewport.Percent(Page, View);

    /// <summary>
    /// At least one pixel each way, so a view that is not yet laid out still gives the viewport a
    /// positive size.
    /// </summary>
    private ScreenSize View => new(Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));

    /// <summary>
    /// SheetIndex is clamped rather than checked: with three sheets, 5 shows sheet 2 and -1 shows
    /// sheet 0. A missing document or one with no sheets gives null.
    /// </summary>
    private PlanSheet? Sheet => Document is { Sheets.Count: > 0 } document
        ? document.Sheets[Math.Clamp(SheetIndex, 0, document.Sheets.Count - 1)]
        : null;

    /// <summary>The shown sheet's page, in millimetres.</summary>
    private PageRect Page => Sheet?.Layout.Page ?? PageRect.Empty;

    public void ZoomIn() => Zoomed(() => viewport.ZoomIn(Page, View));

    public void ZoomOut() => Zoomed(() => viewport.ZoomOut(Page, View));

    public void FitPage() => Zoomed(viewport.Fit);

    public void ActualSize() => Zoomed(() => viewport.ZoomTo(100, Page, View));

    public void ZoomToRegion(PageRect region) => Zoomed(() => viewport.ZoomToRegion(region, View));

    /// <summary>
    /// Every change of zoom or pan goes through here, so ZoomChanged listeners reading ZoomPercent
    /// or IsFitted hear of each change.
    /// </summary>
    private void Zoomed(Action change)
    {
        change();
        InvalidateVisual();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        base.OnRender(drawingContext);
        var width = Math.Max(1, (int)ActualWidth);
        var height = Math.Max(1, (int)ActualHeight);
        // With nothing to show, or a view under two pixels, nothing is drawn and shown is cleared,
        // so presses are ignored until a sheet appears.
        if (Document is not { } document || Sheet is not { } sheet || ActualWidth < 2 || ActualHeight < 2)
        {
            shown = null;
            return;
        }

        var size = new ScreenSize(width, height);
        var transform = viewport.Transform(Page, size);
        // A new bitmap is created only when the pixel size changes.
        if (renderBuffer is null || renderBuffer.PixelWidth != width || renderBuffer.PixelHeight != height)
        {
            renderBuffer = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
        }

        renderBuffer.Lock();
        try
        {
            // Pbgra32 and Skia's Bgra8888 with premultiplied alpha share one byte layout, so Skia
            // draws straight into the locked back buffer with no copy.
            using (var skia = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), renderBuffer.BackBuffer, renderBuffer.BackBufferStride))
            {
                skia.Canvas.Clear(new SKColor(42, 46, 53));
                using var surface = new SkiaDrawingSurface(skia.Canvas, size);
                var (topLeft, onScreen) = transform.ToScreen(Page);
                // The paper is filled first and the sheet is drawn over it.
                surface.DrawRectangle(topLeft, onScreen, null, RgbaColor.Parse(PlanAppearances.Paper));
                PlanRenderer.RenderSheet(surface, document, sheet, transform);
                skia.Canvas.Flush();
            }

            renderBuffer.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            renderBuffer.Unlock();
        }

        drawingContext.DrawImage(renderBuffer, new Rect(0, 0, width, height));
        // Set only after a full frame, so the mouse handlers map through the transform that is on
        // screen.
        shown = transform;

        var pen = new Pen(Brushes.OrangeRed, 1.5) { DashStyle = DashStyles.Dash };
        foreach (var region in HighlightRegions ?? [])
        {
            // The outlines are drawn by WPF over the bitmap; negative extents become zero because
            // a WPF Rect can't have a negative size.
            var (position, extent) = transform.ToScreen(region);
            drawingContext.DrawRectangle(null, pen, new Rect(position.X, position.Y, Math.Max(0, extent.Width), Math.Max(0, extent.Height)));
        }
    }

    /// <summary>
    /// Not limited to the paper: points beside the page still map to page coordinates.
    /// </summary>
    private PagePoint? PageAt(Point at) => shown?.ToPage(new ScreenPoint(at.X, at.Y));

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseLeftButtonDown(e);
        Focus();
        var at = e.GetPosition(this);
        // With no frame drawn there is no transform, so the press is ignored and no gesture
        // starts.
        if (PageAt(at) is not { } point)
        {
            return;
        }

        pressed = at;
        pressedPage = point;
        pressedMode = IsPicking ? PlanEditMode.None : EditMode;
        dragging = false;
        onControlMap = Sheet?.Layout.KeyPlan is { IsUsable: true } map && map.Contains(point);
        // Capture keeps move and release events coming even when the pointer leaves the control.
        _ = CaptureMouse();
        if (!IsPicking && pressedMode == PlanEditMode.None)
        {
            AnnotationDragStarted?.Invoke(this, point);
        }

        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseMove(e);
        var at = e.GetPosition(this);
        // Middle-button panning comes first; the empty change reuses Zoomed to repaint and raise
        // ZoomChanged.
        if (panStart is { } previous)
        {
            viewport.Pan(at.X - previous.X, at.Y - previous.Y, Page, View);
            panStart = at;
            Zoomed(() => { });
            return;
        }

        // A press that has not moved three pixels is still a click.
        if (pressed is not { } start || IsPicking || PageAt(at) is not { } point
            || (!dragging && Math.Abs(at.X - start.X) + Math.Abs(at.Y - start.Y) < 3))
        {
            return;
        }

        // The threshold adds horizontal and vertical movement, so 2 pixels right and 1 down reach
        // 3 and start the drag. From then on every move is reported, even one back inside the
        // threshold.
        dragging = true;
        // Measured from the press, not from the last move: a press at page (100, 50) with the
        // pointer now at (104, 47) gives (4, -3).
        var moved = new Vector(point.X - pressedPage.X, point.Y - pressedPage.Y);
        switch (pressedMode)
        {
            case PlanEditMode.MoveParcel: ParcelDragged?.Invoke(this, moved); break;
            case PlanEditMode.MoveTitleBlock: TitleBlockDragged?.Invoke(this, moved); break;
            case PlanEditMode.MoveScaleBar: ScaleBarDragged?.Invoke(this, moved); break;
            case PlanEditMode.MoveLegTable: LegTableDragged?.Invoke(this, moved); break;
            case PlanEditMode.MoveReference: ReferenceDragged?.Invoke(this, moved); break;
            default:
                // Outside the move modes, a drag that began on the key plan raises both the map
                // event and the annotation event.
                if (onControlMap) ControlMapDragged?.Invoke(this, moved);
                AnnotationDragged?.Invoke(this, new PageDrag(pressedPage, point));
                break;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseLeftButtonUp(e);
        // A press off the page never set pressed, so its release is ignored.
        if (pressed is null)
        {
            return;
        }

        pressed = null;
        ReleaseMouseCapture();
        // If no frame is shown at release, the press point is used.
        var point = PageAt(e.GetPosition(this)) ?? pressedPage;
        if (IsPicking)
        {
            // Picking reports the release point even when the pointer moved.
            PagePicked?.Invoke(this, point);
            return;
        }

        switch (pressedMode)
        {
            case PlanEditMode.MoveParcel: if (dragging) ParcelDragCompleted?.Invoke(this, EventArgs.Empty); break;
            case PlanEditMode.MoveTitleBlock: if (dragging) TitleBlockDragCompleted?.Invoke(this, EventArgs.Empty); break;
            case PlanEditMode.MoveScaleBar: if (dragging) ScaleBarDragCompleted?.Invoke(this, EventArgs.Empty); break;
            case PlanEditMode.MoveLegTable: if (dragging) LegTableDragCompleted?.Invoke(this, EventArgs.Empty); break;
            case PlanEditMode.MoveReference: if (dragging) ReferenceDragCompleted?.Invoke(this, EventArgs.Empty); break;
            default:
                if (dragging && onControlMap) ControlMapDragCompleted?.Invoke(this, EventArgs.Empty);
                // Raised for every release outside the move modes, even a plain click, with To
                // equal to From when the press never became a drag.
                AnnotationDragEnded?.Invoke(this, new PageDrag(pressedPage, dragging ? point : pressedPage));
                break;
        }

        dragging = false;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseWheel(e);
        var at = e.GetPosition(this);
        // One wheel notch of 120 zooms by Step about the cursor and the opposite notch by 1/Step;
        // smaller deltas give fractional powers.
        Zoomed(() => viewport.ZoomAt(new ScreenPoint(at.X, at.Y), Math.Pow(PreviewViewport.Step, e.Delta / 120.0), Page, View));
        e.Handled = true;
    }

    /// <summary>Middle-button panning works in every mode.</summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseDown(e);
        if (e.ChangedButton == MouseButton.Middle)
        {
            panStart = e.GetPosition(this);
            _ = CaptureMouse();
            e.Handled = true;
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseUp(e);
        if (e.ChangedButton == MouseButton.Middle)
        {
            panStart = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The zoom percent depends on the view size, so listeners are told on every resize.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }
}
