using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// One editable text field of the current template — the text (read only) and
/// the record field it binds. An empty field becomes the "(static text)" marker.
/// </summary>
public sealed partial class TemplateTextRow : ObservableObject
{
    /// <summary>The field marker of a text that stays put.</summary>
    public const string Static = "(static text)";

    public TemplateTextRow(int index, string text, string field)
    {
        Index = index;
        Text = text;
        // Writes the backing field directly, so construction raises no property-changed event.
        this.field = string.IsNullOrWhiteSpace(field) ? Static : field;
    }

    /// <summary>Position in the template's text list.</summary>
    public int Index { get; }

    /// <summary>The text itself, read-only here.</summary>
    public string Text { get; }

    /// <summary>
    /// Holds the bound record field, or the Static marker when the constructor got null, empty or
    /// whitespace; the toolkit generates the public Field property that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private string field;
}
