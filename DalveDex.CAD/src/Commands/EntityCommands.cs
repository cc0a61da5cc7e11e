using DalveDex.Core.Commands;

namespace DalveDex.CAD.Commands;

/// <summary>
/// Records that a set of entities are already in a drawing; undoing removes them.
/// Used for creating any object and for pasting — one Undo takes back a whole paste.
/// </summary>
public sealed class AddEntitiesCommand : IUndoableCommand
{
    private readonly CadDrawing drawing;
    private readonly List<CadEntity> entities;

    public AddEntitiesCommand(CadDrawing drawing, IEnumerable<CadEntity> entities, string? description = null)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(entities);

        this.drawing = drawing;
        // The list is copied once, so Undo removes exactly the instances Execute added.
        this.entities = entities.ToList();

        Description = description ?? DescribeEntities("Create", this.entities);
    }

    public string Description { get; }

    /// <summary>
    /// A redo re-adds the same instances, so other commands holding references to them still find
    /// them.
    /// </summary>
    public void Execute() => drawing.AddRange(entities);

    public void Undo()
    {
        foreach (var entity in entities)
            drawing.Remove(entity);
    }

    internal static string DescribeEntities(string verb, IReadOnlyList<CadEntity> entities)
    {
        // An empty set gives just the verb, e.g. "Create".
        if (entities.Count == 0)
            return verb;

        if (entities.Count == 1)
            return verb + " " + entities[0].TypeName.ToLowerInvariant();

        var distinctTypes = entities.Select(e => e.TypeName).Distinct().ToArray();
        // For example, three entities of type "Line" give "Move 3 lines", while a line and an arc
        // give "Move 2 objects".
        string noun = distinctTypes.Length == 1 ? distinctTypes[0].ToLowerInvariant() + "s" : "objects";
        return $"{verb} {entities.Count} {noun}";
    }
}

/// <summary>
/// Records that a set of entities will be removed from a drawing, at their current
/// positions, so undo can put each back where it was. Cut and Delete are undoable
/// through it. Execute captures the positions when it runs,
/// because it may be the second time, having been undone, and an entity can have moved
/// since the command was built.
/// </summary>
public sealed class RemoveEntitiesCommand : IUndoableCommand
{
    private readonly CadDrawing drawing;
    private readonly List<CadEntity> entities;
    private readonly List<int> positions = new();

    public RemoveEntitiesCommand(CadDrawing drawing, IEnumerable<CadEntity> entities, string? description = null)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(entities);

        this.drawing = drawing;
        this.entities = entities.ToList();

        Description = description ?? AddEntitiesCommand.DescribeEntities("Delete", this.entities);
    }

    public string Description { get; }

    public void Execute()
    {
        // The positions are retaken on every run, because an undone entity may have moved since.
        positions.Clear();
        // Every index is read before any entity is removed, so each is a position in the untouched
        // drawing. Reinserting in ascending order then restores it. Entities removed from
        // positions 1 and 3 go back at 1, then 3.
        foreach (var entity in entities)
            positions.Add(drawing.IndexOf(entity));

        foreach (var entity in entities)
            drawing.Remove(entity);
    }

    public void Undo()
    {
        // In order of their original positions, so each goes back in front of the one
        // that ordered before it. An entity with no position cannot have been here
        // to take one.
        foreach (var (index, entity) in positions.Zip(entities)
                     .Where(pair => pair.First >= 0)
                     .OrderBy(pair => pair.First))
        {
            drawing.Insert(index, entity);
        }
    }
}

/// <summary>
/// Translates a set of entities. A drag, a paste offsetting the copies, and a nudge by
/// the cursor are all this.
/// </summary>
public sealed class MoveEntitiesCommand : ICoalescableCommand
{
    private readonly CadDrawing drawing;
    private readonly List<CadEntity> entities;
    private double deltaEasting;
    private double deltaNorthing;

    public MoveEntitiesCommand(CadDrawing drawing, IEnumerable<CadEntity> entities, double deltaEasting, double deltaNorthing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(entities);

        this.drawing = drawing;
        this.entities = entities.ToList();
        this.deltaEasting = deltaEasting;
        this.deltaNorthing = deltaNorthing;

        Description = AddEntitiesCommand.DescribeEntities("Move", this.entities);
    }

    public string Description { get; }

    /// <summary>The accumulated translation being applied.</summary>
    public double DeltaEasting => deltaEasting;
    public double DeltaNorthing => deltaNorthing;

    public void Execute() => Apply(deltaEasting, deltaNorthing);

    /// <summary>
    /// Undo applies the negated total, so a merged move returns in one step.
    /// </summary>
    public void Undo() => Apply(-deltaEasting, -deltaNorthing);

    /// <summary>Folds the next nudge of the same entities into this one — nudging the
    /// same entities several times over is one Undo from where it began. The merged command carries the running offset, so undoing it
    /// puts the entities back where repeated application of the Undo command would.</summary>
    public bool TryCoalesceWith(IUndoableCommand following)
    {
        if (following is not MoveEntitiesCommand next || !MovesTheSameEntities(next))
            return false;

        // The offsets add up. A nudge of (2, 0) followed by (3, 1) becomes (5, 1), and Undo then
        // applies (-5, -1).
        deltaEasting += next.deltaEasting;
        deltaNorthing += next.deltaNorthing;
        return true;
    }

    private bool MovesTheSameEntities(MoveEntitiesCommand other)
    {
        // Merging needs the same entities in the same order, compared by reference, so a reordered
        // selection starts a new step.
        if (other.entities.Count != entities.Count)
            return false;

        for (int i = 0; i < entities.Count; i++)
        {
            if (!ReferenceEquals(entities[i], other.entities[i]))
                return false;
        }

        return true;
    }

    private void Apply(double easting, double northing)
    {
        foreach (var entity in entities)
            entity.Translate(easting, northing);

        // The drawing is notified once, after every entity has moved.
        drawing.NotifyGeometryChanged();
    }
}
