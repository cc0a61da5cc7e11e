namespace DalveDex.CRS;

/// <summary>Represents a coordinate whose numbers belong to an explicit CRS.</summary>
/// <param name="X">The first coordinate value.</param>
/// <param name="Y">The second coordinate value.</param>
/// <param name="Z">The optional height value.</param>
public readonly record struct CrsCoordinate(double X, double Y, double? Z = null);
