using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.CAD.Control;

/// <summary>
/// How a station is drawn on the control plan. The options
/// vary what is shown, never the underlying network.
/// </summary>
public sealed record ControlDrawingOptions(
    string SymbolStyle = "Triangle",
    ControlLabelMode LabelMode = ControlLabelMode.IdOnly);

/// <summary>
/// Maintains the control network as entities on two layers in the plan: the links and ties first, as infrastructure under the points,
/// then the stations themselves.
///
/// It is a <b>projection</b> of the network: rebuilt wholesale from it rather than
/// recorded as commands against the drawing.
/// </summary>
public static class ControlDrawing
{
    /// <summary>
    /// Redraws the control network from scratch — old entities removed, the current
    /// ones added — in their proper layers. Calling it again after a change gives the
    /// current plot.
    /// </summary>
    public static void Rebuild(
        CadDrawing drawing,
        ControlNetwork network,
        IReadOnlyList<SurveyPoint> surveyPoints,
        ControlDrawingOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(surveyPoints);

        // Null options draw with the defaults: a triangle symbol and id-only labels.
        var settings = options ?? new ControlDrawingOptions();
        // The layers are made before any entity is added, so each entity lands on its named layer.
        EnsureLayers(drawing);
        // Clearing first means repeated rebuilds leave one set of control entities, never an
        // accumulation.
        ClearControlLayers(drawing);

        var entities = new List<CadEntity>();

        // Links and ties first, so they draw underneath the stations.
        foreach (var link in network.LinkGeometry())
        {
            // Station-to-station legs are flagged as such and ties to survey points are
            // not. That flag is all that tells the two kinds apart on the shared layer.
            entities.Add(new CadControlConnection(
                "CONTROL TIES", link.From, link.To, link.FromId, link.ToId,
                isStationToStation: true));
        }

        foreach (var tie in network.TieGeometry(surveyPoints))
        {
            entities.Add(new CadControlConnection(
                "CONTROL TIES", tie.From, tie.To, tie.FromId, tie.ToId,
                isStationToStation: false));
        }

        foreach (var point in network.Points)
        {
            entities.Add(new CadControlPoint(
                "CONTROL", point.Position, point.Id,
                settings.SymbolStyle, settings.LabelMode));
        }

        // Everything is added in one call, in list order, which keeps the connections under the
        // stations.
        drawing.AddRange(entities);
    }

    /// <summary>
    /// Removes the control network's entities — every control station and every link
    /// and tie — from the drawing.
    /// </summary>
    public static void ClearControlLayers(CadDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);

        // The matching entities are copied to a list before any removal, so the loop never walks
        // the collection it is changing. Matching is by entity type, not layer, so a control
        // entity moved to another layer is still cleared.
        foreach (var entity in drawing.Entities
                     .Where(e => e is CadControlPoint or CadControlConnection).ToList())
        {
            drawing.Remove(entity);
        }
    }

    /// <summary>
    /// Ensures the layers the control network lives on exist, so its entities draw in
    /// their proper layer rather than landing on whatever happens to be current — the
    /// links and ties under the control-point symbols.
    /// </summary>
    public static void EnsureLayers(CadDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);

        foreach (var name in new[] { "CONTROL TIES", "CONTROL" })
        {
            // An existing layer is left as it is, so its settings survive every rebuild.
            if (!drawing.HasLayer(name))
                drawing.AddLayer(new CadLayer(name));
        }
    }
}
