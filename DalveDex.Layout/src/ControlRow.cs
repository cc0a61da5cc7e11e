namespace DalveDex.Layout;

/// <summary>One station schedule row.</summary>
public sealed record ControlRow(string Id, string Easting, string Northing, string Elevation, string Order);
