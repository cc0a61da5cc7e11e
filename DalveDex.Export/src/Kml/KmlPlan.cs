/*
 * Records for a parcel's surveyed boundary in its named coordinate system, and for the resulting
 * plan with longitude/latitude corners, area and export issues.
 */
using DalveDex.CRS;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Survey;

namespace DalveDex.Export.Kml;

public sealed record KmlParcel(string Name, string CoordinateSystem, IReadOnlyList<SurveyPoint> Boundary);

public readonly record struct KmlCorner(string Id, double Longitude, double Latitude);

public sealed record KmlPlan(string Name, string SourceCoordinateSystem, IReadOnlyList<KmlCorner> Corners, double AreaSquareMetres, IReadOnlyList<ExportIssue> Issues);
