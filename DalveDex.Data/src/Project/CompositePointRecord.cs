namespace DalveDex.Data.Project;

/// <summary>
/// One point, already projected and already converted to metres, exactly as
/// it will be stored.
/// </summary>
/// <remarks>
/// Deliberately a different shape from <see cref="DalveDex.Survey.SurveyPoint"/>:
/// a point in a project carries only its identifier, its metre coordinates
/// and an optional elevation.
/// </remarks>
public sealed record CompositePointRecord(
    string  Id,
    double  Easting,
    double  Northing,
    double? Elevation = null);
