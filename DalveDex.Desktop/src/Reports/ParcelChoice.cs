/*
 * Builds the list of parcels that a document generator can offer for choosing. When a parcel
 * catalog is passed in or found in the metadata, it returns the catalog's parcels and nothing
 * else. The first of these is an active entry made from the catalog's active id, name and layer
 * together with the current survey points. Without a catalog, it offers the survey points as one
 * parcel if they form a valid boundary, then adds parcels detected in the drawing entities that do
 * not repeat an earlier choice.
 */
using DalveDex.CAD;
using DalveDex.Data.Project;
using DalveDex.Export.Reports;
using DalveDex.Survey;

namespace DalveDex.Desktop.Reports;

/// <summary>One parcel offered by a document generator.</summary>
public sealed record ParcelChoice(string Name, string Layer, IReadOnlyList<SurveyPoint> Points,
    double AreaSquareMetres, double PerimeterMetres, string CoordinateSystem, string Source)
{
    /// <summary>One line for the chooser.</summary>
    public string Summary => $"{Name}  ·  {Points.Count} points  ·  {ParcelData.N(AreaSquareMetres, 2)} m²  ·  {Layer}";
}

/// <summary>Finds parcel choices without making the document generators duplicate candidate detection.</summary>
internal static class ParcelChoices
{
    /// <summary>
    /// Two parcels whose areas differ by less than this are treated as the same parcel; 512.004 and
    /// 512.010 m² differ by 0.006, so they match.
    /// </summary>
    private const double SameAreaSquareMetres = 0.01;

    /// <summary>Lists the project parcels when there is a catalog; otherwise falls back to survey and drawing parcels.</summary>
    public static IReadOnlyList<ParcelChoice> Find(string source, string coordinateSystem,
        IReadOnlyList<SurveyPoint> surveyPoints, PlanSettings plan, ProjectMetadata? meta,
        IEnumerable<CadEntity> entities, ProjectParcelCatalog? catalog = null)
    {
        ArgumentNullException.ThrowIfNull(surveyPoints);
        ArgumentNullException.ThrowIfNull(entities);

        // An explicitly passed catalog takes precedence over the one stored in the metadata.
        ProjectParcelCatalog? projectCatalog = catalog ?? meta?.Parcels;
        if (projectCatalog is not null)
        {
            var active = new ProjectParcel(projectCatalog.ActiveId, projectCatalog.ActiveName, coordinateSystem,
                projectCatalog.ActiveLayer, surveyPoints, plan, null, null, null, null, null);
            var fromCatalog = new List<ParcelChoice>();
            // Parcels with fewer than three points are dropped first, so the ring that Create
            // returns always has at least three points, whether it holds the boundary points or
            // falls back to all of them.
            fromCatalog.AddRange(new[] { active }.Concat(projectCatalog.Others)
                .Where(parcel => parcel.Points.Count >= 3)
                .Select(parcel =>
                {
                    // The ring is the parcel's boundary points, as on the survey path below.
                    IReadOnlyList<SurveyPoint> points = ParcelInfoFactory.Create(source, parcel.Crs, parcel.Points, plan, meta).Points;
                    SurveyBoundary boundary = new(points);
                    return new ParcelChoice(parcel.Name, "Project parcels", points,
                        boundary.Area.SquareMetres, boundary.Perimeter.Metres, parcel.Crs, source);
                }));
            // The catalog path returns here even if the list is empty, without adding survey or
            // drawing parcels.
            return fromCatalog.AsReadOnly();
        }

        var choices = new List<ParcelChoice>();

        // A blank coordinate system becomes an empty string, and every choice on this path carries
        // that value.
        string crs = string.IsNullOrWhiteSpace(coordinateSystem) ? string.Empty : coordinateSystem.Trim();
        ParcelInfo survey = ParcelInfoFactory.Create(source, crs, surveyPoints, plan, meta);
        if (survey.Points.Count >= 3)
        {
            try
            {
                // ParcelData.Create throws InvalidOperationException when the points do not form a
                // usable boundary; the survey choice is then left out.
                ParcelData data = ParcelData.Create(survey);
                choices.Add(new ParcelChoice(string.IsNullOrWhiteSpace(source) ? "Survey parcel" : source,
                    "Survey points", survey.Points, data.Content.Area.SquareMetres, data.Content.Perimeter.Metres, crs, source));
            }
            catch (InvalidOperationException)
            {
                // Not a simple closed boundary; it can still serve the lot dimensions report.
            }
        }

        foreach (ParcelCandidate candidate in ParcelCandidateDetector.Detect(entities, "P", false))
        {
            // A candidate is skipped when both its area and its point count match a choice already
            // in the list. For example, a survey choice of 512.300 m² with 6 points hides a
            // candidate of 512.305 m² with 7 points. Because the list grows inside the loop, later
            // candidates are also checked against candidates added earlier.
            if (!choices.Any(c => Math.Abs(c.AreaSquareMetres - candidate.Area.SquareMetres) < SameAreaSquareMetres
                && Math.Abs(c.Points.Count - candidate.Points.Count) <= 1))
            {
                choices.Add(new ParcelChoice(candidate.Name, candidate.LayerName, candidate.Points,
                    candidate.Area.SquareMetres, candidate.Perimeter.Metres, crs, source));
            }
        }

        return choices;
    }
}
