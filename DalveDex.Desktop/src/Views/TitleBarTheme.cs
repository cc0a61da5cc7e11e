using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DalveDex.Desktop.Themes;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Makes a window's title bar agree with the app's theme.
///
/// The app's own themes are resource dictionaries, so they recolour the window's
/// content but leave the non-client area as the system draws it.
/// 
/// <c>DWMWA_USE_IMMERSIVE_DARK_MODE</c> (Windows 10 20H1 and later, Windows 11)
/// repaints the non-client area — caption, frame, system buttons — in one call.
/// 
/// The answer has to reach windows that are already open: a theme switch can happen
/// while a window is showing, and its title bar gets the new colour without anyone
/// reopening anything.
/// </summary>
public static class TitleBarTheme
{
    /// <summary>
    /// Older Windows 10 builds accept only the pre-20H1 attribute id, so Apply tries this one first
    /// and falls back.
    /// </summary>
    private const int UseImmersiveDarkMode = 20;
    private const int UseImmersiveDarkModeBefore20H1 = 19;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Weak references let closed windows be collected even though this static list outlives them.
    /// </summary>
    private static readonly List<WeakReference<Window>> Tracked = [];
    private static bool dark;

    /// <summary>Whether the last theme applied was the dark one.</summary>
    public static bool IsDark => dark;

    /// <summary>
    /// Remembers the theme and repaints every window that is still open. Call it after
    /// the theme's resource dictionaries have been swapped, so anything else reading the
    /// theme sees the new one by the time the title bars catch up.
    /// </summary>
    public static void Set(AppTheme theme)
    {
        dark = theme == AppTheme.Dark;
        lock (Tracked)
        {
            // Dead references are pruned, along with windows that are neither loaded nor have a
            // handle.
            Tracked.RemoveAll(r => !r.TryGetTarget(out var window) || (!window.IsLoaded && !HasHandle(window)));
            foreach (var reference in Tracked)
                if (reference.TryGetTarget(out var window)) Apply(window);
        }
    }

    /// <summary>
    /// Brings a window in step now if it has a handle, and again once its handle is
    /// created: a window shown before its handle exists is painted the caption colour
    /// it was born with.
    /// </summary>
    public static void Track(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        lock (Tracked) Tracked.Add(new WeakReference<Window>(window));
        // Windows tracked before their handle exists get painted once SourceInitialized runs.
        window.SourceInitialized += (_, _) => Apply(window);
        // A window that already has a handle gets no SourceInitialized, so it is painted now.
        if (new WindowInteropHelper(window).Handle != nint.Zero) Apply(window);
    }

    /// <summary>Sets the immersive dark-mode attribute on a window's handle, if it has one.</summary>
    internal static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Without a handle there is nothing to set; SourceInitialized covers it later.
        if (handle == nint.Zero) return;
        int value = dark ? 1 : 0;
        try
        {
            // A non-zero HRESULT means the id was refused, so the older id is tried with the same
            // value.
            if (DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, UseImmersiveDarkModeBefore20H1, ref value, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No DWM available — nothing to theme.
        }
    }

    private static bool HasHandle(Window window) => new WindowInteropHelper(window).Handle != nint.Zero;
}
