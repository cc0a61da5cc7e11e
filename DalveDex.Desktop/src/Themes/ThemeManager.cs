using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

using DalveDex.Desktop.Views;
using DalveDex.Infrastructure;

using Microsoft.Win32;

namespace DalveDex.Desktop.Themes;

/// <summary>
/// Switches the app between the Light and Dark palettes by swapping — in place, at index 0 so it
/// beats the fallback dictionaries it is merged over — the single dictionary that redefines the
/// colour tokens. Styles that reference a token rather than a literal colour recolour immediately.
///
/// <see cref="Apply"/> is a no-op once the requested theme is applied, and the settings path is
/// nullable so the theme can be used without a user-settings file.
/// </summary>
public sealed class ThemeManager : IDisposable
{
    /// <summary>The pack URIs of the two palettes between which the swap moves.</summary>
    private static readonly Uri LightPalette = new("pack://application:,,,/BRIDADEX;component/Themes/Palette.Light.xaml");
    private static readonly Uri DarkPalette = new("pack://application:,,,/BRIDADEX;component/Themes/Palette.Dark.xaml");

    /// <summary>The list of merged <c>ResourceDictionary</c>s over which the palette is swapped.</summary>
    private readonly Collection<ResourceDictionary> mergedDictionaries;

    /// <summary>Where <see cref="Preference"/> is persisted, in the <c>Theme</c> key of the user settings.</summary>
    private readonly string? settingsPath;

    /// <summary>The palette dictionary currently installed, so a re-apply swaps it rather than stacking another.</summary>
    private ResourceDictionary? activePalette;

    /// <summary>Whether the system-theme listener is attached.</summary>
    private bool listening;

    /// <summary>The preference the theme is following — system by default, or as the user chose.</summary>
    public ThemePreference Preference { get; private set; } = ThemePreference.System;

    /// <summary>Creates a manager over the given merged dictionaries, optionally persisting to a settings file.</summary>
    public ThemeManager(Collection<ResourceDictionary> mergedDictionaries, string? settingsPath = null)
    {
        ArgumentNullException.ThrowIfNull(mergedDictionaries);
        this.mergedDictionaries = mergedDictionaries;
        this.settingsPath = settingsPath;
    }

    /// <summary>Raised after a palette is applied, with the theme now in effect.</summary>
    public event EventHandler<AppTheme>? Changed;

    /// <summary>The palette currently applied — Light by default until <see cref="ApplySaved"/> runs.</summary>
    public AppTheme Current { get; private set; }

    /// <summary>Maps a preference to the palette it means, given Windows' own light setting.</summary>
    public static AppTheme Resolve(ThemePreference preference, bool windowsUsesLight) => preference switch
    {
        ThemePreference.Light => AppTheme.Light,
        ThemePreference.Dark => AppTheme.Dark,
        _ => windowsUsesLight ? AppTheme.Light : AppTheme.Dark,
    };

    /// <summary>
    /// Reads <c>AppsUseLightTheme</c> from the current user's personalisation key. Treats an absent
    /// or unexpected value, and any failure to read, as light.
    /// </summary>
    public static bool WindowsUsesLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
            // Only a stored integer 0 means dark. A missing key, a missing value or a value of
            // another type all count as light.
            return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A failed read falls back to light, the same as an absent value, so startup never
            // fails over the theme.
            return true;
        }
    }

    /// <summary>Parses a stored preference, falling back to following the system.</summary>
    public static ThemePreference Parse(string? text) =>
        Enum.TryParse(text, ignoreCase: true, out ThemePreference preference) ? preference : ThemePreference.System;

    /// <summary>Applies whatever preference the user had picked last — following the desktop, or the one they chose.</summary>
    public void ApplySaved()
    {
        // Nothing is persisted here, because the value was just read from the file and writing it
        // back would change nothing.
        ThemePreference preference = settingsPath is null ? ThemePreference.System : Parse(UserSettings.Load(settingsPath).Theme);
        ApplyPreference(preference, persist: false);
    }

    /// <summary>Applies a preference and remembers it, so the choice survives restarting BRIDADEX.</summary>
    public void ApplyPreference(ThemePreference preference, bool persist = true)
    {
        Preference = preference;
        // The system listener is attached only while following the system. An explicit choice
        // detaches it so a later desktop change cannot override the user.
        Listen(preference == ThemePreference.System);
        // For an explicit preference Resolve ignores the flag, and the short-circuit skips the
        // registry read entirely.
        Apply(Resolve(preference, preference != ThemePreference.System || WindowsUsesLightTheme()));

        if (persist && settingsPath is not null)
        {
            // The whole file is loaded and only Theme is replaced, so other stored settings
            // survive the save.
            UserSettings settings = UserSettings.Load(settingsPath) with { Theme = preference.ToString() };
            settings.Save(settingsPath);
        }
    }

    /// <summary>Swaps in the named palette. A no-op if that palette is already the one installed.</summary>
    public void Apply(AppTheme theme)
    {
        // On the first call activePalette is null, so the palette is still installed even though
        // Current already holds its default.
        if (activePalette is not null && theme == Current)
        {
            return;
        }

        var replacement = new ResourceDictionary { Source = theme == AppTheme.Dark ? DarkPalette : LightPalette };

        // Remove whichever palette is currently merged in — ours, from any earlier switch — then
        // put the new one first, where `DynamicResource` lookup reaches it before the fallbacks.
        foreach (ResourceDictionary existing in mergedDictionaries.Where(d => ReferenceEquals(d, activePalette) || d.Source == LightPalette || d.Source == DarkPalette).ToList())
        {
            mergedDictionaries.Remove(existing);
        }

        mergedDictionaries.Insert(0, replacement);
        activePalette = replacement;
        Current = theme;
        TitleBarTheme.Set(theme);
        // Handlers run after Current and the palette are updated, so they see the new theme.
        Changed?.Invoke(this, theme);
    }

    /// <summary>Flips between Light and Dark and applies it.</summary>
    public AppTheme Toggle()
    {
        // Toggling stores an explicit Light or Dark and persists it, so it stops following the
        // system.
        ApplyPreference(Current == AppTheme.Dark ? ThemePreference.Light : ThemePreference.Dark);
        return Current;
    }

    /// <summary>Drops the Windows subscription — call on window close, as the event holds a reference.</summary>
    public void Dispose() => Listen(false);

    /// <summary>Subscribes to or drops Windows' settings-changed notification.</summary>
    private void Listen(bool on)
    {
        // Without this guard a second subscribe would add the handler twice to the static event,
        // and a single unsubscribe would leave one behind.
        if (on == listening)
        {
            return;
        }

        if (on)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }
        else
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }

        listening = on;
    }

    /// <summary>
    /// Re-reads the theme when the personalisation setting changes — but only ours to act on: a
    /// locale, an accessibility or a colour change says nothing about light and dark.
    /// </summary>
    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category != UserPreferenceCategory.General || Preference != ThemePreference.System)
        {
            return;
        }

        // The event fires on a background thread; the palette lives on the UI thread.
        Application.Current?.Dispatcher.BeginInvoke(() => Apply(Resolve(ThemePreference.System, WindowsUsesLightTheme())));
    }
}
