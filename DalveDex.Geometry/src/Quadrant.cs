namespace DalveDex.Geometry;

/// <summary>
/// Identifies the quadrant of an acute quadrantal bearing.
/// </summary>
public enum Quadrant
{
    /// <summary>North-east quadrant.</summary>
    NorthEast,
    /// <summary>South-east quadrant.</summary>
    SouthEast,
    /// <summary>South-west quadrant.</summary>
    SouthWest,
    /// <summary>North-west quadrant.</summary>
    NorthWest
}
