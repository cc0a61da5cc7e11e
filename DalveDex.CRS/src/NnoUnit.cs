namespace DalveDex.CRS;

/// <summary>
/// A linear unit of measurement for grid coordinates.
/// </summary>
public enum NnoUnit
{
    /// <summary>
    /// Metres.
    /// </summary>
    Metres,

    /// <summary>
    /// Feet.
    /// </summary>
    Feet
}
