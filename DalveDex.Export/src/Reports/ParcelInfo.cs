using DalveDex.Survey;

namespace DalveDex.Export.Reports;
/// <summary>The general information printed on a survey drawing.</summary>
public sealed record ParcelInfo
{
    /// <summary>Lot/parcel/document name.</summary>
    public string Name { get; init; } = "";
    /// <summary>Plan number.</summary>
    public string PlanNumber { get; init; } = "";
    /// <summary>Owner name.</summary>
    public string Owner { get; init; } = "";
    /// <summary>State/territory.</summary>
    public string State { get; init; } = "";
    /// <summary>Local government/council.</summary>
    public string LocalGovernment { get; init; } = "";
    /// <summary>Address or locality.</summary>
    public string Address { get; init; } = "";
    /// <summary>Registered surveyor.</summary>
    public string Surveyor { get; init; } = "";
    /// <summary>Surveying firm.</summary>
    public string SurveyFirm { get; init; } = "";
    /// <summary>Datum and coordinate system, e.g. GDA94 / MGA Zone 55.</summary>
    public string CoordinateSystem { get; init; } = "";
    /// <summary>Parcel boundary. The first vertex is corner 1.</summary>
    public required IReadOnlyList<SurveyPoint> Points { get; init; }
    /// <summary>Parcel title: plan number, name, then a generic fallback.</summary>
    public string Label => string.IsNullOrWhiteSpace(PlanNumber) ? (string.IsNullOrWhiteSpace(Name) ? "Parcel" : Name.Trim()) : PlanNumber.Trim();
}
