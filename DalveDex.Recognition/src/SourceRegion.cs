namespace DalveDex.Recognition;

/// <summary>
/// A region of a source document image, in image pixels, top-left origin. The engine runs over a region at a time (a tile when the page is tiled, the whole
/// image when it is not), but the origin is explicit so candidate corners are reported in document coordinates regardless.
/// </summary>
public readonly record struct SourceRegion(double X, double Y, double Width, double Height);
