/*
 * Turns survey points and project settings into a ParcelInfo for documents. For each field, plan
 * settings are preferred over project metadata, and FirstNonBlank picks the first non-blank value,
 * trimmed. The points become the boundary-kind points when there are at least three of them.
 * FromFile loads a saved project and passes it to Create, using the file name when the project has
 * no real name.
 */
using System.IO;
using DalveDex.Data.Project;
using DalveDex.Export.Reports;
using DalveDex.Survey;

namespace DalveDex.Desktop.Reports;

/// <summary>Builds document-ready parcel information from a saved survey and its project metadata.</summary>
internal static class ParcelInfoFactory
{
    /// <summary>Creates parcel data from exact survey points, falling back to all points when boundary-only data is absent.</summary>
    public static ParcelInfo Create(string projectName, string coordinateSystem,
        IReadOnlyList<SurveyPoint> points, PlanSettings plan, ProjectMetadata? meta = null)
    {
        ArgumentNullException.ThrowIfNull(points);

        // Fewer than three boundary points cannot form a ring, so in that case all points are used
        // instead.
        List<SurveyPoint> boundary = points.Where(p => p.Kind == SurveyPointKind.Boundary).ToList();
        string name = FirstNonBlank(projectName, meta?.Name);
        string location = FirstNonBlank(plan?.Location, meta?.Location);
        // A location equal to the name, ignoring case, is cleared so the address does not repeat
        // the name.
        if (location.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            location = string.Empty;
        }

        string street = FirstNonBlank(plan?.Street);
        // Blank parts are dropped and repeats are removed ignoring case. For example, "12 Mill
        // Rd", "Ashby" and "ashby" give "12 Mill Rd, Ashby".
        string address = string.Join(", ", new[] { street, FirstNonBlank(plan?.Town), location }
            .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));

        return new ParcelInfo
        {
            Name = name,
            PlanNumber = FirstNonBlank(plan?.PlanNumber, meta?.PlanNumber),
            Owner = FirstNonBlank(plan?.Owner, plan?.Client, meta?.Client),
            State = FirstNonBlank(plan?.State),
            LocalGovernment = FirstNonBlank(plan?.LocalGovernment),
            Address = address,
            Surveyor = FirstNonBlank(plan?.Surveyor, meta?.Surveyor),
            SurveyFirm = FirstNonBlank(plan?.SurveyFirm),
            CoordinateSystem = FirstNonBlank(coordinateSystem, meta?.CoordinateSystem),
            Points = boundary.Count >= 3 ? boundary : points
        };
    }

    /// <summary>Loads a project and returns its plan-ready parcel information.</summary>
    public static ParcelInfo FromFile(string path)
    {
        SurveyProject project = ProjectStore.Load(path);
        // A blank name or the default "Untitled survey" is replaced by the file name, so
        // "lot7.ddx" gives "lot7".
        string projectName = string.IsNullOrWhiteSpace(project.Metadata.Name) || project.Metadata.Name == "Untitled survey"
            ? Path.GetFileNameWithoutExtension(path)
            : project.Metadata.Name;
        return Create(projectName, project.Metadata.CoordinateSystem, project.Points, project.Metadata.PlanSettings, project.Metadata);
    }

    /// <summary>
    /// Returns an empty string when every value is null or whitespace. For example, ("  ", " A ")
    /// gives "A".
    /// </summary>
    internal static string FirstNonBlank(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
}
