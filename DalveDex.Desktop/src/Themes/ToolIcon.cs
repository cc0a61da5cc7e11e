using System.Windows;

namespace DalveDex.Desktop.Themes;

/// <summary>
/// The glyph drawn on a tool button, attached to the button so its style can show it.
/// </summary>
public static class ToolIcon
{
    /// <summary>The glyph text for the tool.</summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(ToolIcon), new PropertyMetadata(null));

    /// <summary>Reads the attachment back.</summary>
    public static string? GetGlyph(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // No default glyph is registered, so an unset button reads null.
        return (string?)element.GetValue(GlyphProperty);
    }

    /// <summary>Sets the attachment.</summary>
    public static void SetGlyph(DependencyObject element, string? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(GlyphProperty, value);
    }
}
