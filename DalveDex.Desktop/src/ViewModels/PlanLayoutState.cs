using DalveDex.Layout;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// The Plan composition as the drop overlay draws it: the map-canvas offsets
/// (<c>OffsetX</c>/<c>OffsetY</c>) plus the title block, bar scale and table on the sheet itself.
/// </summary>
/// <param name="LegDisplay">How the title block lists the sheets (see <see cref="PlanLegDisplay"/>).</param>
/// <param name="Callouts"><b>false</b> hides every dimension and boundary-point callout on the map.</param>
/// <param name="TableText"><c>null</c> = the mapped text.</param>
public sealed record PlanLayoutState(
    double OffsetX, double OffsetY,
    double TitleX, double TitleY,
    double BarX, double BarY,
    double MapX, double MapY,        // the sheet's own map rectangle
    bool Link,
    string? BarStyle, int BarSegments,
    double TableX = 0, double TableY = 0,
    double RefX = 0, double RefY = 0,
    bool RefLink = true,
    PlanLegDisplay LegDisplay = default,
    bool Callouts = true,
    bool ShowRef = false,
    string? RefPoint = null,
    double? TableText = null);
