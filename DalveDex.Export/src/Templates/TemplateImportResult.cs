using DalveDex.Layout.Templates;

namespace DalveDex.Export.Templates;

/// <summary>A sheet template read from a drawing, with what the reader noted and what it could not be sure of.</summary>
/// <param name="Template">The template made from the drawing.</param>
/// <param name="Notes">What was read and how.</param>
public sealed record TemplateImportResult(SheetTemplate Template, IReadOnlyList<string> Notes)
{
    /// <summary>What the reader could not be sure about, to be checked in the editor.</summary>
    public IReadOnlyList<string> Uncertain { get; init; } = [];

    /// <summary>Whether anything was uncertain, so the template should be confirmed before use.</summary>
    public bool NeedsConfirmation => Uncertain.Count > 0;
}
