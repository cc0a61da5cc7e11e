using System.Runtime.CompilerServices;
using DalveDex.Core.Styling;

namespace DalveDex.CAD;

/// <summary>
/// The standard layers a survey sketch is drawn on. A user may add layers of their own alongside
/// these: the sketch is not limited to just these.
/// </summary>
public static class StandardLayers
{
    /// <summary>
    /// These names are the dictionary keys in CadDrawing; an entity's layer name must match one
    /// exactly to be added.
    /// </summary>
    public const string Boundary = "BOUNDARY";
    public const string Points = "POINTS";
    public const string Labels = "LABELS";
    public const string Dimensions = "DIMENSIONS";
    public const string Control = "CONTROL";

    /// <summary>The tie lines between control stations.</summary>
    public const string ControlConnections = "CONTROL TIES";
    public const string Grid = "GRID";
    public const string Annotations = "ANNOTATIONS";

    /// <summary>Drawn in this order, the first at the bottom of the stack.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Boundary, ControlConnections, Points, Control, Labels, Dimensions, Grid, Annotations,
    ];
}
