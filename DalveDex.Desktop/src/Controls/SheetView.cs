using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;

namespace DalveDex.Desktop.Controls;

/// <summary>
/// A printed page on screen, measured in millimetres: the owner hands in the page and a drawing
/// of it through any surface, and the view fits, zooms and pans it. The wheel zooms about the
/// cursor and the middle button pans; left clicks stay with the owner (see <see cref="PageAt"/>).
/// </summary>
public sealed class SheetView : FrameworkElement
{
    private readonly PreviewViewport viewport = new();
    private PageRect page;
    private PageRect? pendingFocus;
    private Action<IDrawingSurface, double>? draw;
    private WriteableBitmap? buffer;
    private Point? panFrom;

    public SheetView()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    private ScreenSize View => new(ActualWidth, ActualHeight);

    /// <summary>
    /// Shows <paramref name="page"/>, drawn by <paramref name="drawPage"/> with the pixels per
    /// millimetre to draw at. A new page size brings <paramref name="focus"/> (or the whole page)
    /// into view; the same page keeps the zoom the user chose.
    /// </summary>
    public void Show(PageRect page, Action<IDrawingSurface, double> drawPage, PageRect? focus = null)
    {
        ArgumentNullException.ThrowIfNull(drawPage);
        if (page != this.page)
        {
            viewport.Fit();
            pendingFocus = focus;
        }
        this.page = page;
        draw = drawPage;
        InvalidateVisual();
    }

    /// <summary>The page point under a position on this control, or null off the page.</summary>
    public PagePoint? PageAt(Point position)
    {
        if (draw is null || !page.IsUsable) return null;
        var at = viewport.Transform(page, View).ToPage(new ScreenPoint(position.X, position.Y));
        return at.X >= page.X && at.X <= page.X + page.Width && at.Y >= page.Y && at.Y <= page.Y + page.Height ? at : null;
    }

    public void FitPage()
    {
        viewport.Fit();
        InvalidateVisual();
    }

    public void ZoomIn()
    {
        viewport.ZoomIn(page, View);
        InvalidateVisual();
    }

    public void ZoomOut()
    {
        viewport.ZoomOut(page, View);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        base.OnRender(drawingContext);
        var width = (int)ActualWidth;
        var height = (int)ActualHeight;
        if (width < 2 || height < 2) return;
        // The focus waits for the first frame with a real size, since the fit depends on it.
        if (pendingFocus is { } focus)
        {
            viewport.ZoomToRegion(focus, View);
            pendingFocus = null;
        }
        if (buffer is null || buffer.PixelWidth != width || buffer.PixelHeight != height)
            buffer = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
        buffer.Lock();
        try
        {
            using (var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), buffer.BackBuffer, buffer.BackBufferStride))
            {
                var canvas = surface.Canvas;
                canvas.Clear(new SKColor(42, 46, 53));
                if (draw is not null && page.IsUsable)
                {
                    var transform = viewport.Transform(page, View);
                    var (position, size) = transform.ToScreen(page);
                    // The page is clipped and moved to its place on screen, so the drawing works in
                    // page pixels from the page's own corner, as it does for a file.
                    canvas.Save();
                    canvas.ClipRect(SKRect.Create((float)position.X, (float)position.Y, (float)size.Width, (float)size.Height));
                    canvas.Clear(SKColors.White);
                    canvas.Translate((float)position.X, (float)position.Y);
                    using (var drawing = new SkiaDrawingSurface(canvas, size))
                        draw(drawing, transform.PixelsPerMillimetre);
                    canvas.Restore();
                }
                canvas.Flush();
            }
            buffer.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            buffer.Unlock();
        }
        drawingContext.DrawImage(buffer, new Rect(0, 0, width, height));
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var at = e.GetPosition(this);
        viewport.ZoomAt(new ScreenPoint(at.X, at.Y), Math.Pow(PreviewViewport.Step, e.Delta / 120.0), page, View);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.ChangedButton != MouseButton.Middle) return;
        panFrom = e.GetPosition(this);
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (panFrom is not { } from) return;
        var to = e.GetPosition(this);
        viewport.Pan(to.X - from.X, to.Y - from.Y, page, View);
        panFrom = to;
        InvalidateVisual();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton != MouseButton.Middle || panFrom is null) return;
        panFrom = null;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }
}
