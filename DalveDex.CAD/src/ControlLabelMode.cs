namespace DalveDex.CAD;

/// <summary>
/// What is shown next to a <see cref="CadPoint"/> drawn as a control station.
/// </summary>
public enum ControlLabelMode
{
    /// <summary>Just the ID.</summary>
    IdOnly,
    /// <summary>ID with the full (easting, northing) pair.</summary>
    IdAndCoordinates,
    /// <summary>ID with coordinates and elevation.</summary>
    IdCoordinatesAndElevation,
    /// <summary>No text — the graphic alone.</summary>
    None,
}
