using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DalveDex.Infrastructure;

namespace DalveDex.Desktop.Views;

/// <summary>Centres a window on the screen it is opening on, at a size the screen supports.</summary>
public static class WindowFit
{
    /// <summary>The share of the work area a window takes when nothing else is on record.</summary>
    public const double DefaultShare = 0.94;

    /// <summary>
    /// Where and how big a window should be, given the screen it opens on.
    /// </summary>
    /// <remarks>
    /// Pure and geometric: the screens arrive as rectangles in device-independent pixels,
    /// so the caller folds in its own DPI and owner lookup. A saved geometry that runs off
    /// the screen it opens on is pulled back inside the work area rather than dropped.
    /// </remarks>
    public static FittedBounds Fit(
        Rect work,
        Size preferred,
        Size minimum,
        Rect? saved,
        Rect? owner,
        bool resizable = true)
    {
        // Both dimensions are floored at 1, so a zero or negative work area still gives each clamp
        // below an upper bound no smaller than its lower one.
        var screenW = Math.Max(1, work.Width);
        var screenH = Math.Max(1, work.Height);
        // The minimum size wins over the saved or preferred one, but never past the screen.
        var hardW = Math.Min(Math.Max(0, minimum.Width), screenW);
        // The minimum is already cut to the screen, so Math.Clamp never sees a minimum above its
        // maximum, which it would reject.
        var hardH = Math.Min(Math.Max(0, minimum.Height), screenH);
        // A saved size is used only for a resizable window with a positive, finite size. Otherwise
        // the preferred size is used, capped at the default share. For example, a 1920-wide work
        // area and a preferred width of 2400 give min(2400, 1804.8) = 1804.8.
        var w = Math.Clamp(resizable && saved is { Width: > 0, Height: > 0 } s && IsFinite(s)
                ? s.Width : Math.Min(preferred.Width, screenW * DefaultShare), hardW, screenW);
        var h = Math.Clamp(resizable && saved is { Width: > 0, Height: > 0 } t && IsFinite(t)
                ? t.Height : Math.Min(preferred.Height, screenH * DefaultShare), hardH, screenH);
        // A saved position is used only for the same kind of saved rectangle and when neither
        // coordinate is NaN. Failing that, the window is centred on a visible-sized owner, and
        // failing that, on the work area.
        var (x, y) = resizable && saved is { Width: > 0, Height: > 0, Left: var l, Top: var top } u
                && IsFinite(u) && !(double.IsNaN(l) || double.IsNaN(top))
            ? (l, top)
            : owner is { Width: > 0, Height: > 0 } ob
                ? (ob.Left + (ob.Width - w) / 2, ob.Top + (ob.Height - h) / 2)
                : (work.Left + (work.Width - w) / 2, work.Top + (work.Height - h) / 2);
        // This keeps the window inside the work area. Max guards the case where the window is as
        // wide as the screen: with left 0, right 1920 and w 1800, an x of 300 becomes 120, and
        // with w 1920 the range collapses to 0.
        x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - w));
        y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - h));
        return new(x, y, w, h);
    }

    /// <summary>
    /// Only the size is checked here; a NaN position is rejected separately, and an infinite one is
    /// pulled back by the final clamp.
    /// </summary>
    private static bool IsFinite(Rect r) => double.IsFinite(r.Width) && double.IsFinite(r.Height);
}

/// <summary>Centres a window on the monitor it opens on, at a size that monitor supports.</summary>
/// <remarks>
/// A window opens against its remembered screen, then its owner's, then the primary
/// monitor, and its work area is read in that monitor's own DPI so its edges stay on
/// the screen it sits on.
/// </remarks>
public static partial class WindowPlacement
{
    /// <summary>
    /// Replaces the work area of the screen a window opens on, so a window can be fitted
    /// against a known rectangle.
    /// </summary>
    internal static Func<Window, Rect?>? WorkAreaOverride { get; set; }

    /// <summary>Where window memory lives; the real file when unset.</summary>
    internal static string? SettingsPathOverride { get; set; }

    /// <summary>
    /// Registers a window for monitor-aware placement and remembered geometry under
    /// <paramref name="key"/>, or under the window's type name when no key is given.
    /// </summary>
    public static void Attach(Window window, string? key = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Without a key, every window of the same type shares one remembered geometry.
        var remembered = key ?? window.GetType().Name;
        TitleBarTheme.Track(window);
        // SourceInitialized is the first point with a native handle, which the monitor lookups
        // need, and it comes before the window is first shown.
        window.SourceInitialized += (_, _) => Apply(window, remembered);
        window.Closing += (_, _) => Remember(window, remembered);
    }

    internal static void Apply(Window window, string key)
    {
        // A window the caller already positioned keeps its place. It still gets the size caps
        // below but is not fitted.
        var placed = window.WindowStartupLocation == WindowStartupLocation.Manual
            && !double.IsNaN(window.Left) && !double.IsNaN(window.Top);
        var sizesToContent = window.SizeToContent != SizeToContent.Manual;
        // Only a resizable window that does not size to its content has its geometry
        // remembered.
        var remember = window.ResizeMode is ResizeMode.CanResize
            or ResizeMode.CanResizeWithGrip && !sizesToContent;
        var saved = remember ? Saved(key) : null;
        var screen = ScreenFor(window, saved);
        // An override replaces the screen's work area whole.
        var work = WorkAreaOverride?.Invoke(window) is { } w ? w : screen.WorkDips;
        // An owner that is shown, not minimised and on this screen is the place to open
        // against.
        var owner = window.Owner is { IsVisible: true } o && o.WindowState != WindowState.Minimized
            && WorkAreaOverride is null && OwnerOnScreen(o, screen)
                ? new Rect(o.Left, o.Top, o.ActualWidth, o.ActualHeight)
                : (Rect?)null;
        // The saved position is divided by the screen's scale but the saved size is not. With a
        // scale of 1.5, a saved X of 2880 becomes 1920 DIPs.
        var remembered = saved is null ? (Rect?)null
            : new Rect(saved.X / screen.Scale, saved.Y / screen.Scale, saved.Width, saved.Height);
        var preferred = new Size(double.IsNaN(window.Width)
                ? (window.MinWidth > 0 ? window.MinWidth : double.PositiveInfinity) : window.Width,
            double.IsNaN(window.Height)
                ? (window.MinHeight > 0 ? window.MinHeight : double.PositiveInfinity) : window.Height);
        var minimum = new Size(window.MinWidth, window.MinHeight);
        // The window is capped at the work area, a resizable one with its frame allowed
        // past it, and its minimum size is kept within the work area.
        var frameAllowance = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip
            ? MaximisedFrameAllowance : 0;
        // An explicit MaxWidth smaller than the work area is kept. An unset or larger one becomes
        // the work width plus the allowance, for example 1920 + 24 = 1944.
        window.MaxWidth = Math.Min(
            double.IsInfinity(window.MaxWidth) ? work.Width + frameAllowance : window.MaxWidth,
            work.Width + frameAllowance);
        window.MaxHeight = Math.Min(
            double.IsInfinity(window.MaxHeight) ? work.Height + frameAllowance : window.MaxHeight,
            work.Height + frameAllowance);
        // Cut to the work area so that a minimum size cannot force the window past the screen.
        window.MinWidth = Math.Min(window.MinWidth, work.Width);
        window.MinHeight = Math.Min(window.MinHeight, work.Height);
        if (placed) return;
        if (sizesToContent)
        {
            // The size is left to the content; only the position is fitted.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            FitToContent(window, work, owner);
            return;
        }
        var fit = WindowFit.Fit(work, preferred, minimum, remembered, owner, remember);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = fit.Left;
        window.Top = fit.Top;
        window.Width = fit.Width;
        window.Height = fit.Height;
        // Maximising after the normal bounds are set leaves the fitted rectangle as the size it
        // restores to.
        if (saved is { Maximized: true } && remember) window.WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Fits a content-sized window inside the work area. Its size is known only once its
    /// content is measured, so it is positioned after that.
    /// </summary>
    private static void FitToContent(Window window, Rect work, Rect? ownerBounds)
    {
        // Content-sized windows are capped at 98% of the work area in each direction.
        var maxW = work.Width * 0.98;
        var maxH = work.Height * 0.98;
        // A dialog larger than the work area is put in a scroll viewer rather than left to
        // grow past the edge of the screen, where its commands cannot be reached.
        if (window.Content is UIElement content && window.Content is not ScrollViewer)
        {
            // An unbounded measure gives the content's natural size, which decides whether a
            // scroll viewer is needed.
            window.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = window.DesiredSize;
            if (desired.Height > maxH || desired.Width > maxW)
            {
                // The content is detached first because a WPF element can have only one logical
                // parent at a time.
                window.Content = null;
                window.Content = new ScrollViewer
                {
                    Content = content,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                };
            }
        }
        window.MaxWidth = maxW;
        window.MaxHeight = maxH;
        window.Measure(new Size(maxW, maxH));
        var desiredSize = window.DesiredSize;
        var w = Math.Min(desiredSize.Width, maxW);
        var h = Math.Min(desiredSize.Height, maxH);
        // Passing resizable false means only the owner or work-area centre is used for position,
        // and the measured size is taken as given.
        var pos = WindowFit.Fit(work, new Size(w, h), new Size(0, 0), null, ownerBounds, resizable: false);
        window.Left = pos.Left;
        window.Top = pos.Top;
    }

    private static SavedWindowPlacement? Saved(string key)
    {
        try
        {
            // A settings file that cannot be read counts as nothing remembered. Any other
            // exception propagates.
            return UserSettings.Load(SettingsPathOverride ?? AppPaths.CreateDefault().Settings)
                .WindowPlacements.TryGetValue(key, out var p) ? p : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// A screen's work area in device pixels, with the scale that turns it into
    /// device-independent pixels. A record, so a copy of a screen compares equal to it.
    /// </summary>
    internal sealed record Screen(Rect WorkPixels, double Scale)
    {
        /// <summary>The work area in the device-independent pixels the window is sized in.</summary>
        public Rect WorkDips => new(WorkPixels.Left / Scale, WorkPixels.Top / Scale,
            WorkPixels.Width / Scale, WorkPixels.Height / Scale);
    }

    /// <summary>The screen to fit against: the remembered one, then the owner's, then the
    /// monitor holding the desktop origin.</summary>
    private static Screen ScreenFor(Window window, SavedWindowPlacement? saved)
    {
        var screens = Screens();
        if (saved is not null)
        {
            // The saved X and Y are compared against the work area in device pixels. Probing 24
            // pixels inside the corner picks the monitor the window actually sits on when its edge
            // lies on a boundary.
            var corner = new Point(saved.X + 24, saved.Y + 24);
            if (screens.FirstOrDefault(s => s.WorkPixels.Contains(corner)) is { } monitor) return monitor;
        }
        var ownerHandle = window.Owner is { } owner ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
        // With no owner handle, the fallbacks are the monitor containing the origin, then any
        // monitor, then the system work area at scale 1.
        return ownerHandle == IntPtr.Zero
            ? screens.FirstOrDefault(s => s.WorkPixels.Contains(new Point(0, 0)))
                ?? screens.FirstOrDefault() ?? new Screen(
                    new Rect(0, 0, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height), 1)
            : ScreenOf(ownerHandle);
    }

    /// <summary>True when the owner is on <paramref name="screen"/>; guards the case where
    /// a dialog is remembered as open on one monitor and its main window sits on another.</summary>
    private static bool OwnerOnScreen(Window owner, Screen screen)
    {
        var handle = new WindowInteropHelper(owner).Handle;
        // The check compares work rectangles, so two monitors with identical work areas would
        // count as the same screen.
        return handle != IntPtr.Zero && ScreenOf(handle).WorkPixels == screen.WorkPixels;
    }

    /// <summary>The screen a window is on, or the first screen or primary work area when its
    /// monitor cannot be read.</summary>
    private static Screen ScreenOf(IntPtr windowHandle) =>
        FromMonitor(MonitorFromWindow(windowHandle, MonitorDefaultToNearest))
        ?? Screens().FirstOrDefault()
        ?? new Screen(
            new Rect(0, 0, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height), 1);

    private static System.Collections.Generic.List<Screen> Screens()
    {
        var found = new System.Collections.Generic.List<Screen>();
        _ = EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            (IntPtr monitor, IntPtr dc, ref RectNative rect, IntPtr data) =>
            {
                // A monitor whose information cannot be read is skipped rather than ending the
                // enumeration.
                if (FromMonitor(monitor) is { } screen) found.Add(screen);
                return true;
            },
            IntPtr.Zero);
        return found;
    }

    /// <summary>A monitor's work area in its own DPI.</summary>
    private static Screen? FromMonitor(IntPtr monitor)
    {
        var information = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref information)) return null;
        var scale = 1.0;
        try
        {
            // 0 asks for the effective DPI; 96 is the DPI at scale 1.
            if (GetDpiForMonitor(monitor, 0, out var x, out _) == 0 && x > 0)
                scale = x / 96.0;
        }
        // Without the Shell library's per-monitor DPI the scale stays 1.
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        // The native rectangle holds edges, so width and height are right minus left and bottom
        // minus top.
        return new(new Rect(information.Work.Left, information.Work.Top,
            information.Work.Right - information.Work.Left, information.Work.Bottom - information.Work.Top), scale);
    }

    /// <summary>
    /// MONITOR_DEFAULTTONEAREST: a window that is off every screen still resolves to a monitor.
    /// </summary>
    private const int MonitorDefaultToNearest = 2;

    /// <summary>
    /// What a maximised window's frame paints past the work area. <c>MaxWidth</c> is the
    /// outer size, and a resizable window's outer bounds extend beyond the screen by its
    /// resize frame, so a cap at the work area alone would stop it maximising to fill the
    /// screen. Non-resizable windows have no resize frame and keep the work area as their
    /// hard ceiling.
    /// </summary>
    internal const double MaximisedFrameAllowance = 24;

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, ref RectNative rect, IntPtr data);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc callback,
        IntPtr data);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

    /// <summary>
    /// The field order and types must match the native MONITORINFO, and Size must be set before the
    /// call, as FromMonitor does.
    /// </summary>
    private struct MonitorInfo
    {
        public int Size;
        public RectNative Monitor;
        public RectNative Work;
        public uint Flags;
    }

    private struct RectNative
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
