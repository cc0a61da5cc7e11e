using System.Windows.Media;

namespace DalveDex.Desktop.ViewModels;

/// <summary>The font families installed on this machine, by name, for the drawn-text pickers.</summary>
public static class FontChoices
{
    /// <summary>Every installed family name, once each, in alphabetical order.</summary>
    public static IEnumerable<string> Installed() =>
        Fonts.SystemFontFamilies
            .Select(static family => family.Source)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase);
}
