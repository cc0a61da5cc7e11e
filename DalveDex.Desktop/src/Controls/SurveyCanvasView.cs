/*
 * The workspace must be set before anything is drawn or any input is forwarded. Setting it moves
 * the RedrawRequired subscription from the old workspace to the new one, and both layout and
 * attaching pass the current size to Resize. Each OnRender then repaints the whole frame into the
 * back buffer and shows that bitmap. Mouse events become a ScreenPoint, a CanvasButton and
 * CanvasModifiers, so the workspace never sees WPF input types.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalveDex.Desktop.Canvas;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;

namespace DalveDex.Desktop.Controls;

/// <summary>
/// The survey canvas: paints the workspace's basemap, drawing, database control and route overlay
/// through SkiaSharp into a reused bitmap, and hands pointer, wheel and size changes to the
/// <see cref="CanvasWorkspace"/>, which owns every tool's behaviour.
/// </summary>
public sealed class SurveyCanvasView : FrameworkElement, IDisposable
{
    /// <summary>
    /// AffectsRender makes a new workspace repaint at once, and the callback moves the redraw
    /// subscription to it.
    /// </summary>
    public static readonly DependencyProperty WorkspaceProperty =
        DependencyProperty.Register(nameof(Workspace), typeof(CanvasWorkspace), typeof(SurveyCanvasView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, e) => ((SurveyCanvasView)d).OnWorkspaceChanged((CanvasWorkspace?)e.OldValue, (CanvasWorkspace?)e.NewValue)));

    /// <summary>
    /// When no theme is bound, Light is used, both here and in OnRender.
    /// </summary>
    public static readonly DependencyProperty ThemeProperty =
        DependencyProperty.Register(nameof(Theme), typeof(RenderTheme), typeof(SurveyCanvasView),
            new FrameworkPropertyMetadata(RenderTheme.Light, FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly SceneRenderer renderer = new();
    /// <summary>
    /// Kept between frames and recreated only when the truncated pixel size changes.
    /// </summary>
    private WriteableBitmap? renderBuffer;
    private bool disposed;

    public SurveyCanvasView()
    {
        ClipToBounds = true;
        // The canvas must be focusable for the Focus call on a press to give it keyboard focus.
        Focusable = true;
        Cursor = Cursors.Cross;
    }

    /// <summary>The workspace drawn and driven by this canvas.</summary>
    public CanvasWorkspace? Workspace { get => (CanvasWorkspace?)GetValue(WorkspaceProperty); set => SetValue(WorkspaceProperty, value); }

    /// <summary>The colours of the grid, selection and background.</summary>
    public RenderTheme? Theme { get => (RenderTheme?)GetValue(ThemeProperty); set => SetValue(ThemeProperty, value); }

    /// <summary>
    /// The old workspace is detached first, so a replaced workspace no longer causes repaints here.
    /// Before the first layout ActualWidth is 0, so Resize is skipped and OnRenderSizeChanged sends
    /// the size later.
    /// </summary>
    private void OnWorkspaceChanged(CanvasWorkspace? old, CanvasWorkspace? current)
    {
        if (old is not null) old.RedrawRequired -= OnRedrawRequired;
        if (current is null) return;
        current.RedrawRequired += OnRedrawRequired;
        if (ActualWidth > 0 && ActualHeight > 0) current.Resize(new ScreenSize(ActualWidth, ActualHeight));
    }

    /// <summary>Tile fetches report from background threads, so the repaint is posted to the UI thread.</summary>
    private void OnRedrawRequired(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess()) InvalidateVisual();
        else Dispatcher.BeginInvoke(InvalidateVisual);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // The size is passed in device-independent units, unrounded, which are the same units as
        // the pointer positions from At.
        Workspace?.Resize(new ScreenSize(ActualWidth, ActualHeight));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        base.OnRender(drawingContext);
        // Below 2 units in either direction, only the base render runs and the bitmap is left
        // untouched.
        if (Workspace is not { } workspace || ActualWidth < 2 || ActualHeight < 2) return;
        // The sizes are truncated: a width of 300.7 gives a 300-pixel buffer. At 96 DPI one pixel
        // equals one device-independent unit.
        var width = (int)ActualWidth;
        var height = (int)ActualHeight;
        if (renderBuffer is null || renderBuffer.PixelWidth != width || renderBuffer.PixelHeight != height)
            renderBuffer = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);

        var theme = Theme ?? RenderTheme.Light;
        var buffer = renderBuffer;
        // The back buffer may only be written while locked, and the finally block unlocks it even
        // when a layer throws.
        buffer.Lock();
        try
        {
            // Bgra8888 with premultiplied alpha matches Pbgra32, so Skia draws straight into the
            // bitmap's memory using its stride.
            using (var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), buffer.BackBuffer, buffer.BackBufferStride))
            using (var drawing = new SkiaDrawingSurface(surface.Canvas, new ScreenSize(width, height)))
            {
                // The background goes first so the basemap sits under the drawing, which is then
                // rendered without clearing again.
                drawing.Clear(theme.Background);
                // The layers are drawn back to front: basemap, drawing, database control, then the
                // overlay on top. Only the basemap draws on the raw SKCanvas and takes the project
                // CRS.
                workspace.BasemapLayer.Draw(surface.Canvas, workspace.Camera, workspace.ProjectCrs);
                renderer.Render(drawing, workspace.Drawing, workspace.Camera, theme, workspace.BuildRenderOptions(skipBackgroundClear: true));
                workspace.DatabaseLayer.Draw(drawing, workspace.Camera);
                workspace.Overlay?.Draw(drawing, workspace.Camera);
                // The flush pushes pending Skia work into memory before the dirty rectangle is
                // marked and the buffer is unlocked.
                surface.Canvas.Flush();
            }

            // The whole frame is marked dirty because every pixel was redrawn.
            buffer.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            buffer.Unlock();
        }

        drawingContext.DrawImage(buffer, new Rect(0, 0, width, height));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Workspace?.PointerMoved(At(e), Modifiers());
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // Buttons other than left, middle and right are ignored and left unhandled. Capturing the
        // mouse keeps moves and the release reaching the workspace when the pointer leaves the
        // canvas mid-drag.
        if (Workspace is not { } workspace || Button(e.ChangedButton) is not { } button) return;
        Focus();
        CaptureMouse();
        workspace.PointerPressed(At(e), button, Modifiers());
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (Workspace is not { } workspace || Button(e.ChangedButton) is not { } button) return;
        workspace.PointerReleased(At(e), button, Modifiers());
        // Capture is kept until no button is held, so a drag survives a second button being
        // pressed and released.
        if (e.LeftButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released
            && e.RightButton == MouseButtonState.Released)
            ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving while captured counts as part of a drag, so PointerLeft is not reported.
        if (!IsMouseCaptured) Workspace?.PointerLeft();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Delta is passed raw, which is 120 per notch on a standard wheel.
        Workspace?.Wheel(At(e), e.Delta);
        e.Handled = true;
    }

    private ScreenPoint At(MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        return new ScreenPoint(position.X, position.Y);
    }

    /// <summary>
    /// Extra mouse buttons map to null, which tells the press and release handlers to ignore them.
    /// </summary>
    private static CanvasButton? Button(MouseButton button) => button switch
    {
        MouseButton.Left => CanvasButton.Left,
        MouseButton.Middle => CanvasButton.Middle,
        MouseButton.Right => CanvasButton.Right,
        _ => null,
    };

    /// <summary>
    /// The keyboard state is read when the event is handled. Keys other than Shift, Control and Alt
    /// are dropped.
    /// </summary>
    private static CanvasModifiers Modifiers()
    {
        var held = Keyboard.Modifiers;
        var modifiers = CanvasModifiers.None;
        if (held.HasFlag(ModifierKeys.Shift)) modifiers |= CanvasModifiers.Shift;
        if (held.HasFlag(ModifierKeys.Control)) modifiers |= CanvasModifiers.Control;
        if (held.HasFlag(ModifierKeys.Alt)) modifiers |= CanvasModifiers.Alt;
        return modifiers;
    }

    /// <summary>Stops listening to the workspace and drops the drawing buffer.</summary>
    public void Dispose()
    {
        // A second call does nothing. Only the current workspace is detached.
        if (disposed) return;
        disposed = true;
        if (Workspace is { } workspace) workspace.RedrawRequired -= OnRedrawRequired;
        renderBuffer = null;
    }
}
