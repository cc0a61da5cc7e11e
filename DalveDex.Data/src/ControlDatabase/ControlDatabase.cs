/*
 * Defines two immutable records for a control-point database: one for a single surveyed point with
 * its coordinates, classification and import provenance, and one for an imported dataset's
 * metadata. SymbolType, Position and Class hold no state of their own and are rebuilt from the
 * stored fields on every read.
 */
using DalveDex.Geometry;
using DalveDex.Survey.Control;

namespace DalveDex.Data.ControlDatabase;

public sealed record ControlRecord
{
    public long Id { get; init; }
    public required string Name { get; init; }
    public required string NormalizedName { get; init; }
    public double Easting { get; init; }
    public double Northing { get; init; }
    public double? Elevation { get; init; }
    public ControlOrder Order { get; init; }
    public required string Family { get; init; }
    public string SymbolType => ControlClassification.SymbolFor(Order);
    public required string Crs { get; init; }
    public string SourceFile { get; init; } = string.Empty;
    public string SourceLayer { get; init; } = string.Empty;
    public string SourceEntityType { get; init; } = string.Empty;
    public DateTime ImportedAt { get; init; }
    public string Issue { get; init; } = string.Empty;
    public bool IsValid { get; init; }
    public bool IsOfficial { get; init; }
    /// <summary>
    /// Defaults to 1 when an object initializer leaves it unset.
    /// </summary>
    public int Copies { get; init; } = 1;
    /// <summary>
    /// A null Elevation gives a coordinate whose third component is null rather than zero.
    /// </summary>
    public Coordinate Position => Elevation is double z
        ? new Coordinate(Easting, Northing, z)
        : new Coordinate(Easting, Northing, null);
    public ControlClass Class => new(Order, Family, NormalizedName);
}

public sealed record ControlDatabaseInfo(
    string Name, string SourceFile, string SourceSha256,
    int Version, DateTime ImportedAt, int PointCount, string Crs)
{
    /// <summary>
    /// These two are set only through an initializer, so they stay false and 0 unless given,
    /// independent of the constructor's Version.
    /// </summary>
    public bool IsOfficial { get; init; }
    public int DatasetVersion { get; init; }
}
