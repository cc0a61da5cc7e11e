using DalveDex.CAD;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Data.Project;

/// <summary>The map view a project was saved with, so reopening it lands on the same place.</summary>
public readonly record struct ViewState(double CentreEasting, double CentreNorthing, double PixelsPerMetre);

public sealed class SurveyProject
{
    public ProjectMetadata Metadata { get; set; } = new();

    public List<SurveyPoint> Points { get; init; } = new();

    public CadDrawing Drawing { get; set; } = new();

    /// <summary>
    /// Null when the project was never saved with a view; the caller picks a default.
    /// </summary>
    public ViewState? View { get; set; }

    /// <summary>
    /// The traverse as surveyed - bearings and distances rather than the
    /// coordinates they produced.
    /// </summary>
    public ControlNetwork Control { get; init; } = new();

    /// <summary>
    /// Null rather than an empty box when there are no points, so callers must handle a project
    /// with nothing to frame.
    /// </summary>
    public BoundingBox? Extent()
        => Points.Count == 0
            ? null
            : BoundingBox.FromCoordinates(Points.Select(p => p.Position));
}
