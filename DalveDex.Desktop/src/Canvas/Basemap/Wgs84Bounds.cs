/*
 * Degree box of west, south, east and north edges, used for tile extents and viewport queries.
 */
namespace DalveDex.Desktop.Canvas.Basemap;

public readonly record struct Wgs84Bounds(double WestLon, double SouthLat, double EastLon, double NorthLat);
