using System.Windows;
using System.Windows.Interop;
using DalveDex.Infrastructure;

namespace DalveDex.Desktop.Views;

/// <summary>Where and how big a window opens, in device-independent pixels.</summary>
public readonly record struct FittedBounds(double Left, double Top, double Width, double Height);

public static partial class WindowPlacement
{
    /// <summary>
    /// Saves the window's normal bounds under <paramref name="key"/> as it closes: the position in
    /// the device pixels of the screen it is on, the size in DIPs, as <see cref="Apply"/> reads them.
    /// Only a resizable window that does not size to its content is remembered.
    /// </summary>
    internal static void Remember(Window window, string key)
    {
        if (window.ResizeMode is not (ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
            || window.SizeToContent != SizeToContent.Manual)
            return;
        // A maximised or minimised window is remembered by the bounds it restores to.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;
        var handle = new WindowInteropHelper(window).Handle;
        var scale = handle == IntPtr.Zero ? 1 : ScreenOf(handle).Scale;
        var path = SettingsPathOverride ?? AppPaths.CreateDefault().Settings;
        var settings = UserSettings.Load(path);
        var placements = new Dictionary<string, SavedWindowPlacement>(settings.WindowPlacements)
        {
            [key] = new SavedWindowPlacement(bounds.Left * scale, bounds.Top * scale, bounds.Width, bounds.Height,
                window.WindowState == WindowState.Maximized),
        };
        (settings with { WindowPlacements = placements }).Save(path);
    }
}
