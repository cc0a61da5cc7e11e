namespace DalveDex.Data.Import;

/// <summary>The role assigned to each column in the table.</summary>
public enum ColumnRole
{
    /// <summary>
    /// Ignore is the first member and so the default value, meaning an unassigned column role is
    /// skipped on import.
    /// </summary>
    Ignore,
    PointId,
    Easting,
    Northing,
    Elevation,
    Description
}
