using netDxf;
using netDxf.Tables;

namespace DalveDex.Export.Dxf;

/// <summary>A raster recorded through the surface, placed in the file by an owning exporter.</summary>
/// <param name="Encoded">The encoded raster bytes.</param>
/// <param name="LowerLeft">The world position of the image's lower-left corner.</param>
/// <param name="Width">The placed width in world units.</param>
/// <param name="Height">The placed height in world units.</param>
/// <param name="Layer">The layer the placement belongs to.</param>
public sealed record DxfPlacedImage(
    ReadOnlyMemory<byte> Encoded,
    Vector2 LowerLeft,
    double Width,
    double Height,
    Layer Layer);
