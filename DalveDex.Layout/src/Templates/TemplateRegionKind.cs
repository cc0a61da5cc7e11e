using DalveDex.Core.Styling;

namespace DalveDex.Layout.Templates;

/// <summary>The purpose of a layout template region.</summary>
public enum TemplateRegionKind
{
    /// <remarks>A drawing viewport.</remarks>
    DrawingArea,
    /// <remarks>Reserved for the title block fields.</remarks>
    TitleBlock,
    /// <remarks>Signature-block content.</remarks>
    Signature,
    /// <remarks>Notes content.</remarks>
    Notes,
    /// <remarks>A logo placeholder.</remarks>
    Logo,
    /// <remarks>Arbitrary fixed text content.</remarks>
    FixedText,
}
