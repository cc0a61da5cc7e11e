using DalveDex.CAD.Estate;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Data.Project;

/// <summary>
/// One parcel of a project that is not the one being worked on: its points, plan and control are
/// kept here until it is made active again.
/// </summary>
public sealed record ProjectParcel(
    Guid Id,
    string Name,
    string Crs,
    string? Layer,
    IReadOnlyList<SurveyPoint> Points,
    PlanSettings? Plan,
    ControlSurveySettings? Mapping = null,
    IReadOnlyList<ControlPoint>? Controls = null,
    IReadOnlyList<ControlLink>? Links = null,
    IReadOnlyList<ControlTie>? Ties = null,
    EstateLayout? Estate = null);

/// <summary>
/// The parcels of a project: the active one, whose survey is the project's own points, and the
/// others.
/// </summary>
public sealed record ProjectParcelCatalog(
    Guid ActiveId,
    string ActiveName,
    string? ActiveLayer,
    IReadOnlyList<ProjectParcel> Others);
