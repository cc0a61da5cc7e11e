using System;
using System.Collections.Generic;
using DalveDex.CAD.Estate;
using DalveDex.Data.Crs;

namespace DalveDex.Data.Project;

public sealed class ProjectMetadata
{
    public string Name { get; set; } = "Untitled survey";

    public string Client { get; set; } = string.Empty;

    public string Location { get; set; } = string.Empty;

    public string Surveyor { get; set; } = string.Empty;

    public string PlanNumber { get; set; } = string.Empty;

    /// <summary>
    /// "Not set" is the same placeholder the importers and the CRS check fall back to, so a new
    /// project and a blank project name compare as one system.
    /// </summary>
    public string CoordinateSystem { get; set; } = "Not set";

    /// <summary>
    /// The coordinate systems that transformed points in this project were
    /// carried through.
    /// </summary>
    public List<CrsTransformationRecord> CrsHistory { get; init; } = new();

    /// <summary>
    /// Both stamps start at local creation time; nothing here updates Modified on edits.
    /// </summary>
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset Modified { get; set; } = DateTimeOffset.Now;

    public PlanSettings? PlanSettings { get; set; }

    public ControlSurveySettings? ControlSurvey { get; set; }

    /// <summary>
    /// How an older and a newer traverse are combined into one.
    /// </summary>
    public CompositeSessionSettings? CompositeSession { get; set; }

    /// <summary>
    /// The parcels the user has authored for this project.
    /// </summary>
    public ProjectParcelCatalog? Parcels { get; set; }

    /// <summary>
    /// The estate layout the project is worked relative to.
    /// </summary>
    public EstateLayout? EstateLayout { get; set; }
}
