namespace DalveDex.Export.Validation;

/// <summary>What was put into a PDF.</summary>
/// <param name="PageCount">How many pages the document has.</param>
/// <param name="PageSizesInPoints">The size of each page, in the order they appear.</param>
/// <param name="HasEmbeddedFonts">Whether the document carries fonts.</param>
/// <param name="ImageObjectCount">How many image objects the document holds.</param>
public sealed record PdfFacts(
    int PageCount,
    IReadOnlyList<(double Width, double Height)> PageSizesInPoints,
    bool HasEmbeddedFonts,
    int ImageObjectCount);
