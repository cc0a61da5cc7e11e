using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Colors;

namespace DalveDex.Recognition;

/// <summary>Progress reported by analysis or conversion.</summary>
public readonly record struct ImportProgress(string Stage, double Fraction);

/// <summary>
/// A piece of text recognised on a page, with its position in page
/// coordinates (PDF space: origin at the page's lower-left corner, Y
/// upwards; raster pages use the same interpretation for the
/// reviewable editor).
/// </summary>
public sealed record RecognisedText(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double Confidence,
    ValueSource Source)
{
    /// <summary>
    /// Optional and settable only at initialisation. It is not a positional parameter, so callers
    /// supply it with an object initialiser or a with-expression, and a with-expression copies it
    /// unless overridden. It still takes part in the record's generated equality, so two texts that
    /// differ only here compare unequal.
    /// </summary>
    public SourceRegion? OriginalRegion { get; init; }

    /// <summary>Vertical centre of the text's bounding box.</summary>
    public double CentreY => Y + Height / 2;
}

/// <summary>A stroke path with its polyline vertices in page coordinates.</summary>
public sealed record RecognisedPath(
    IReadOnlyList<PagePointD> Vertices,
    bool Closed,
    double StrokeWidth);

/// <summary>A page point in PDF/page coordinates (Y up from the lower-left).</summary>
public readonly record struct PagePointD(double X, double Y);

/// <summary>One page of an analysed input file.</summary>
public sealed record ImportPage(
    int Number,
    double Width,
    double Height,
    ImportSourceKind Kind,
    IReadOnlyList<RecognisedText> Texts,
    IReadOnlyList<RecognisedPath> Paths,
    byte[]? Image,
    int ImageWidth,
    int ImageHeight,
    IReadOnlyList<string> Notes);

/// <summary>
/// The analysis of one input file. Everything is untrusted input for this
/// call: nothing here reaches survey or QA data until the user reviews it
/// and the import service writes the reviewed result.
/// </summary>
public sealed record PlanFileAnalysis(
    string FileName,
    ImportSourceKind Kind,
    IReadOnlyList<ImportPage> Pages,
    IReadOnlyList<string> Warnings,
    string? Error = null)
{
    /// <summary>True when analysis produced at least one reviewable page.</summary>
    public bool Succeeded => Error is null && Pages.Count > 0;
}
