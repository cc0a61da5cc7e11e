namespace DalveDex.CRS;

/// <summary>Defines a supported coordinate reference description.</summary>
public sealed record CoordinateReferenceSystem
{
    /// <summary>Gets the stable CRS identifier.</summary>
    public required string Code { get; init; }
    /// <summary>Gets the display name.</summary>
    public required string Name { get; init; }
    /// <summary>Gets alternate names that may be parsed.</summary>
    public IReadOnlyList<string> Aliases { get; init; } = [];
    /// <summary>Gets the CRS role.</summary>
    public required CrsKind Kind { get; init; }
    /// <summary>Gets the geodetic reference system.</summary>
    public required GeodeticDatum Datum { get; init; }
    /// <summary>Gets optional map-projection parameters.</summary>
    public TransverseMercatorParameters? Projection { get; init; }
    /// <summary>Gets coordinate units.</summary>
    public required string Units { get; init; }
    /// <summary>Gets the known validity region.</summary>
    public string AreaOfUse { get; init; } = string.Empty;
    /// <summary>Gets contextual notes.</summary>
    public string Description { get; init; } = string.Empty;
    /// <summary>Gets the source or citation.</summary>
    public string Source { get; init; } = string.Empty;
    /// <summary>Gets the authority component.</summary>
    public string Authority => Code.Split(':')[0];
    /// <summary>Gets the authority-local code.</summary>
    public string AuthorityCode => Code.Contains(':', StringComparison.Ordinal) ? Code.Split(':')[1] : Code;
    /// <summary>Gets display text.</summary>
    public override string ToString() => Name;
}
