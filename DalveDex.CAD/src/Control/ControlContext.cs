using DalveDex.Core.Commands;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.CAD.Control;

/// <summary>
/// The surrounding state the control drawing depends on: the network itself, the
/// drawing it is maintained into, and where the survey's own stations are — read on
/// demand. Also carries the commands' only path from "the control network changed" to
/// "the CAD plan is showing that", so each of them calls
/// <see cref="Redraw"/> once and never needs to know whose job the entities are.
/// </summary>
public sealed record ControlContext(
    ControlNetwork Network,
    CadDrawing Drawing,
    Func<IReadOnlyList<SurveyPoint>> SurveyPoints,
    ControlDrawingOptions Options)
{
    /// <summary>Rebuilds the control network's entities in the drawing.</summary>
    public void Redraw() => ControlDrawing.Rebuild(Drawing, Network, SurveyPoints(), Options);
}

/// <summary>
/// Adds a set of control stations to the network; undoing removes the ones it added.
/// Supports multiple stations so a paste of control points is one Undo.
/// </summary>
public sealed class AddControlPointsCommand : IUndoableCommand
{
    private readonly ControlContext context;
    private readonly List<ControlPoint> stations;
    private readonly List<string> added = new();

    public AddControlPointsCommand(ControlContext context, IEnumerable<ControlPoint> stations)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(stations);

        this.context = context;
        this.stations = stations.ToList();

        Description = this.stations.Count == 1
            ? "Add control " + this.stations[0].Id
            : $"Add {this.stations.Count} control points";
    }

    public string Description { get; }

    public void Execute()
    {
        added.Clear();
        foreach (var station in stations)
        {
            // A station the network already holds is not added again, so a redo, or a paste of
            // stations that are already there, never duplicates one. Undo removes only the
            // stations this run added.
            if (!context.Network.Contains(station.Id))
            {
                context.Network.Add(station);
                added.Add(station.Id);
            }
        }
        // The drawing is redrawn once after the whole batch rather than once per station.
        context.Redraw();
    }

    public void Undo()
    {
        foreach (var id in added)
            context.Network.Remove(id);
        context.Redraw();
    }
}

/// <summary>
/// Takes control stations out of the network: any link or tie that would end on a
/// missing station leaves with it. Undo puts them all back, in their original
/// positions and with their original links and ties.
/// </summary>
public sealed class RemoveControlPointsCommand : IUndoableCommand
{
    private readonly ControlContext context;
    private readonly List<string> ids;
    private readonly List<(int Index, ControlPoint Station)> removed = new();
    private readonly List<ControlLink> orphanedLinks = new();
    private readonly List<ControlTie> orphanedTies = new();

    public RemoveControlPointsCommand(ControlContext context, IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(ids);

        this.context = context;
        this.ids = ids.ToList();

        Description = this.ids.Count == 1
            ? "Delete control " + this.ids[0]
            : $"Delete {this.ids.Count} control points";
    }

    public string Description { get; }

    public void Execute()
    {
        // These are cleared on every run, so a redo after an undo records only what this run took
        // out.
        removed.Clear();
        orphanedLinks.Clear();
        orphanedTies.Clear();

        foreach (var id in ids)
        {
            var station = context.Network.Find(id);
            // An id the network does not hold is passed over, and it leaves nothing to restore.
            if (station is null)
                continue;

            // The index is read before Remove, while the station still stands at it.
            removed.Add((context.Network.IndexOf(id), station));
            // Remove hands back the links and ties that ended on this station. They are kept so
            // Undo can reattach them.
            var (links, ties) = context.Network.Remove(id);

            orphanedLinks.AddRange(links);
            orphanedTies.AddRange(ties);
        }

        context.Redraw();
    }

    public void Undo()
    {
        // Every station goes back before any link or tie, because each of those ends on a station.
        foreach (var (index, station) in Enumerable.Reverse(removed))
            context.Network.Insert(index, station);

        foreach (var link in orphanedLinks)
            context.Network.AddLink(link);

        foreach (var tie in orphanedTies)
            context.Network.AddTie(tie);

        context.Redraw();
    }
}

/// <summary>
/// Replaces one control station with an amended copy of itself under its identifier,
/// which is the key everything else is held by. Carries both of them and swaps which
/// one the network holds.
/// </summary>
public sealed class EditControlPointCommand : IUndoableCommand
{
    private readonly ControlContext context;
    private readonly ControlPoint amended;
    private ControlPoint? original;

    public EditControlPointCommand(ControlContext context, ControlPoint amended)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(amended);

        this.context = context;
        this.amended = amended;
        Description = "Edit control " + amended.Id;
    }

    public string Description { get; }

    public void Execute()
    {
        // Replace hands back the station it displaced, which is what Undo swaps back in.
        original = context.Network.Replace(amended);
        context.Redraw();
    }

    public void Undo()
    {
        // This is null if Execute has not run, and then there is nothing to put back and no
        // redraw.
        if (original is not null)
        {
            context.Network.Replace(original);
            context.Redraw();
        }
    }
}

/// <summary>
/// Moves a control station to where it stands now — the control plan's drag,
/// captured against where it was when the drag began rather than recording the path it
/// took, so it is one Undo and consecutive nudges of the same station compress into one,
/// exactly as moving drawing entities already does.
///
/// Only the easting and northing move; the station keeps its elevation.
/// </summary>
public sealed class MoveControlPointCommand : ICoalescableCommand
{
    private readonly ControlContext context;
    private readonly string id;
    private readonly Coordinate original;
    private Coordinate target;

    public MoveControlPointCommand(ControlContext context, string id, Coordinate target)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        this.context = context;
        this.id = id;
        // The target is replaced each time a later nudge is coalesced in, while the original stays
        // fixed from construction. So one Undo returns the station to where the first nudge began.
        this.target = target;

        // The starting position is needed up front, so an unknown id fails at construction rather
        // than at Execute.
        var station = context.Network.Find(id)
            ?? throw new ArgumentException($"There is no control station called '{id}'.", nameof(id));

        original = station.Position;
        Description = "Move control " + id;
    }

    public string Description { get; }

    public void Execute() => Apply(target);

    public void Undo() => Apply(original);

    public bool TryCoalesceWith(IUndoableCommand following)
    {
        if (following is not MoveControlPointCommand other
            || !string.Equals(other.id, id, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the later target is kept. Undo still goes back to this command's original.
        target = other.target;
        return true;
    }

    private void Apply(Coordinate position)
    {
        var station = context.Network.Find(id);
        // A station that has left the network by then is not recreated, and no redraw happens.
        if (station is null)
            return;

        context.Network.Replace(station with
        {
            Position = new Coordinate(position.Easting, position.Northing, station.Position.Elevation)
        });
        context.Redraw();
    }
}

/// <summary>
/// Ties one or more control stations to survey points, so undo can remove the ties it
/// added and redo can put them back. Supports multiple ties so a paste of control
/// station pairs is one Undo.
/// </summary>
public sealed class AddControlTieCommand : IUndoableCommand
{
    private readonly ControlContext context;
    private readonly List<ControlTie> ties;
    private readonly List<ControlTie> added = new();

    public AddControlTieCommand(ControlContext context, IEnumerable<ControlTie> ties)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(ties);

        this.context = context;
        this.ties = ties.ToList();

        Description = this.ties.Count == 1
            ? "Connect " + this.ties[0].ControlId + " to " + this.ties[0].SurveyPointId
            : $"Connect {this.ties.Count} control points";
    }

    public string Description { get; }

    public void Execute()
    {
        // This is cleared on every run, so a redo records only the ties that run added.
        added.Clear();
        foreach (var tie in ties)
        {
            // Only ties AddTie reports as new are recorded, so Undo never removes a tie that was
            // already there.
            if (context.Network.AddTie(tie))
                added.Add(tie);
        }
        context.Redraw();
    }

    public void Undo()
    {
        foreach (var tie in added)
            context.Network.RemoveTie(tie);
        context.Redraw();
    }
}

/// <summary>
/// Removes one or more ties from control stations to survey points. The ties that were
/// actually removed are added back on undo. Supports multiple ties so a paste of
/// control-station pairs is one undo.
/// </summary>
public sealed class RemoveControlTieCommand : IUndoableCommand
{
    private readonly ControlContext context;
    private readonly List<ControlTie> ties;
    private readonly List<ControlTie> removed = new();

    public RemoveControlTieCommand(ControlContext context, IEnumerable<ControlTie> ties)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(ties);

        this.context = context;
        this.ties = ties.ToList();

        Description = this.ties.Count == 1
            ? "Disconnect " + this.ties[0].ControlId + " from " + this.ties[0].SurveyPointId
            : $"Disconnect {this.ties.Count} control points";
    }

    public string Description { get; }

    public void Execute()
    {
        removed.Clear();
        foreach (var tie in ties)
        {
            // Only ties RemoveTie reports as actually removed are recorded, so Undo never adds one
            // that was absent.
            if (context.Network.RemoveTie(tie))
                removed.Add(tie);
        }
        context.Redraw();
    }

    public void Undo()
    {
        foreach (var tie in removed)
            context.Network.AddTie(tie);
        context.Redraw();
    }
}

/// <summary>
/// Adds a station-to-station leg — a measured link between two existing control
/// stations. Undo removes it only if this command was the one that added it.
/// </summary>
public sealed class AddControlLinkCommand : IUndoableCommand
{
    private readonly ControlContext context;
    private readonly ControlLink link;
    private bool wasAdded;

    public AddControlLinkCommand(ControlContext context, ControlLink link)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(link);

        this.context = context;
        this.link = link;
        Description = "Link " + link.FromId + " to " + link.ToId;
    }

    public string Description { get; }

    public void Execute()
    {
        // This records whether the link was new, which decides whether Undo may remove it.
        wasAdded = context.Network.AddLink(link);
        context.Redraw();
    }

    public void Undo()
    {
        // A link that was already present is left in place on undo, and the redraw is skipped.
        if (wasAdded)
        {
            context.Network.RemoveLink(link);
            context.Redraw();
        }
    }
}
