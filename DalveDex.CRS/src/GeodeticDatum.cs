namespace DalveDex.CRS;

/// <summary>
/// A geodetic datum: the reference frame — its ellipsoid and how it relates
/// ellipsoid coordinates to the physical Earth.
/// </summary>
public sealed record GeodeticDatum(
    string Id,
    string Name,
    Ellipsoid Ellipsoid,
    string? Description = null);
