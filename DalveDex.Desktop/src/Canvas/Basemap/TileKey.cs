/*
 * Value-equal identity of one basemap tile, which keys each tile's learnt cache deadline.
 */
namespace DalveDex.Desktop.Canvas.Basemap;

public readonly record struct TileKey(BasemapType Type, int Zoom, int X, int Y);
