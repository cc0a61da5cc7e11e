/*
 * ThemePreference adds System to the two concrete AppTheme values, Light and Dark.
 */
namespace DalveDex.Desktop.Themes;

public enum ThemePreference { Light, Dark, System }
public enum AppTheme { Light, Dark }
