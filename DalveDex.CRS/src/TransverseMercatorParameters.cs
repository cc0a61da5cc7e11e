namespace DalveDex.CRS;

/// <summary>
/// Defining parameters of a transverse Mercator projection (Snyder).
/// Latitudes and angles are in decimal degrees; linear values are in CRS units.
/// </summary>
public sealed record TransverseMercatorParameters(
    double LatitudeOfOrigin,
    double CentralMeridian,
    double ScaleFactor,
    double FalseEasting,
    double FalseNorthing);
