using DalveDex.Geometry;

namespace DalveDex.Recognition;

/// <summary>
/// What is known about a value read from a plan, in order of trust. Nothing
/// arrives already settled, and "computed" is a value OCR never returns.
/// </summary>
public enum ValueSource
{
    /// <summary>Read from the text layer of a vector export.</summary>
    PdfText,
    /// <summary>Read by a local OCR engine from an embedded plan image.</summary>
    Ocr,
    /// <summary>Worked out from other values the user can check (a closing corner, a misclosure share).</summary>
    Computed,
    /// <summary>Taken from the geometry (a recognised line, a polygon) and confirmable against the plan.</summary>
    Traced,
    /// <summary>Typed by the user over a recognised value.</summary>
    User
}

/// <summary>
/// A local OCR engine for the embedded plan images of PDF returns, behind an
/// interface. When the engine is absent, <see cref="IsAvailable"/> is false.
/// </summary>
public interface IOcrEngine
{
    /// <summary>Whether the engine, its runtime and its models are all on this machine.</summary>
    bool IsAvailable { get; }

    /// <summary>Why it is not available, suitable for showing the user; empty when available.</summary>
    string UnavailableReason { get; }

    /// <summary>
    /// Detects and reads the plan's text regions.
    /// </summary>
    Task<IReadOnlyList<RecognisedText>> RecogniseAsync(
        byte[] image, CancellationToken cancellationToken);
}

/// <summary>
/// Decodes a plan attachment into its page frames' PNG bytes, behind an interface.
/// </summary>
public interface IPlanImageDecoder
{
    /// <summary>Every frame of the attachment, as PNG bytes, in order.</summary>
    Task<IReadOnlyList<byte[]>> DecodeFramesAsync(
        byte[] image, CancellationToken cancellationToken);
}

/// <summary>Whether a page carries usable vectors, an embedded plan image, or neither.</summary>
public enum ImportSourceKind
{
    /// <summary>No text and no images: reference only.</summary>
    Unknown,

    /// <summary>A CAD vector export: text with coordinates and drawn linework.</summary>
    VectorPdf,

    /// <summary>A scan or render: the plan is a raster with only incidental text.</summary>
    ImagePdf,

    /// <summary>A PNG or JPEG: a plan picture with no text at all.</summary>
    Image,
}
