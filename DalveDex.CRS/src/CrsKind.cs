namespace DalveDex.CRS;

/// <summary>
/// The kind of coordinate reference system.
/// </summary>
public enum CrsKind
{
    /// <summary>
    /// A geographic CRS, expressed in degrees of longitude and latitude.
    /// </summary>
    Geographic,

    /// <summary>
    /// A projected CRS, expressed in metres or feet; derived from a geographic CRS by applying a map projection.
    /// </summary>
    Projected
}
