namespace DalveDex.CRS;

/// <summary>
/// The three-dimensional method used to shift coordinates between two geographic datums.
/// </summary>
public enum DatumTransformationMethod
{
    /// <summary>
    /// Pure three-parameter geocentric translation.
    /// </summary>
    GeocentricTranslation,

    /// <summary>
    /// Helmert seven-parameter similarity transformation using the position-vector convention.
    /// </summary>
    HelmertPositionVector,

    /// <summary>
    /// Helmert seven-parameter similarity transformation using the coordinate-frame convention,
    /// which uses the opposite signs for rotations.
    /// </summary>
    HelmertCoordinateFrame
}
