using DalveDex.Geometry;

namespace DalveDex.Export.Reports;

/// <summary>
/// One row in a PROXIMITY report — how two parcels relate to each other,
/// with the overlap (if any) and the nearest boundary features.
///
/// All distances are stored in metres.
/// </summary>
public sealed record ParcelPair
{
    /// <summary>First parcel. Display order.</summary>
    public required CompositeParcel A { get; init; }

    /// <summary>Second parcel. Display order.</summary>
    public required CompositeParcel B { get; init; }

    /// <summary>Topology classification of the pair.</summary>
    public required ParcelRelation Relation { get; init; }

    /// <summary>
    /// Human-readable detail string for the report's Detail column.
    /// </summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// Minimum separation between the two parcels in metres.
    /// </summary>
    public required double DistanceMetres { get; init; }

    /// <summary>
    /// Bearing from A to B when computable; otherwise <c>null</c>.
    /// </summary>
    public Bearing? Bearing { get; init; }

    /// <summary>
    /// Nearest point on A's boundary to B.
    /// </summary>
    public required Coordinate NearestOnA { get; init; }

    /// <summary>Nearest point on B's boundary to A. Symmetric with <see cref="NearestOnA"/>.</summary>
    public required Coordinate NearestOnB { get; init; }

    /// <summary>
    /// Compass label for the nearest corner of A relative to B.
    /// </summary>
    public required string NearestCornerA { get; init; }

    /// <summary>Compass-label of the nearest corner of B relative to A. Symmetric with <see cref="NearestCornerA"/>.</summary>
    public required string NearestCornerB { get; init; }

    /// <summary>
    /// Overlap area (square metres) for the <see cref="ParcelRelation.Overlapping"/> case; <c>0.0</c>
    /// for all other relations.
    /// </summary>
    public required double OverlapSquareMetres { get; init; }

    /// <summary>Overlap as a percentage of A's own area. <c>0.0</c> for non-overlap cases.</summary>
    public required double PercentOfA { get; init; }

    /// <summary>Overlap as a percentage of B's own area. <c>0.0</c> for non-overlap cases.</summary>
    public required double PercentOfB { get; init; }

    /// <summary>Convenience: overlap area in square feet (international foot — 0.3048 m).</summary>
    public double OverlapSquareFeet => OverlapSquareMetres / ParcelData.SquareMetresPerSquareFoot;

    /// <summary>Convenience: overlap area in hectares (1 ha = 10000 m²).</summary>
    public double OverlapHectares => OverlapSquareMetres / 10_000.0;

    /// <summary>Convenience: overlap area in acres.</summary>
    public double OverlapAcres => OverlapSquareMetres / 4046.8564224;

    /// <summary>True when this row represents real overlap (positive area).</summary>
    public bool HasOverlap => OverlapSquareMetres > 0.0;
}
