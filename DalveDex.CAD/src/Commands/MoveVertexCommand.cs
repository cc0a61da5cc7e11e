/*
 * Moves one polygon or polyline vertex, or a point's position, as an undoable command. The
 * constructor records the current coordinate so that Undo can put it back. Execute and Undo both
 * go through Apply, which picks the move by entity type and then tells the drawing its geometry
 * changed. TryCoalesceWith takes a later move of the same vertex by adopting its target, while
 * keeping the first recorded original.
 */
using DalveDex.Core.Commands;
using DalveDex.Geometry;

namespace DalveDex.CAD.Commands;

/// <summary>
/// Undoable move of one polygon boundary vertex, one polyline vertex or a point. Consecutive drags of the
/// same vertex coalesce into a single undo step.
/// </summary>
public sealed class MoveVertexCommand : ICoalescableCommand
{
    private readonly CadDrawing drawing;
    private readonly CadEntity entity;
    private readonly int index;
    private readonly Coordinate original;
    private Coordinate target;

    /// <summary>Creates a command moving <paramref name="entity"/>'s vertex at <paramref name="index"/>.</summary>
    public MoveVertexCommand(CadDrawing drawing, CadEntity entity, int index, Coordinate target)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(entity);
        this.drawing = drawing;
        this.entity = entity;
        this.index = index;
        this.target = target;

        // Read when the command is built, so the command must be created before the entity is
        // moved, or Undo would restore the moved position.
        original = entity switch
        {
            CadPolygon polygon => polygon.Vertices[index],
            CadPolyline polyline => polyline.Vertices[index],
            CadPoint point => point.Position,
            _ => throw new ArgumentException("A " + entity.TypeName.ToLowerInvariant() + " has no vertices to move.", nameof(entity)),
        };
        Description = entity is CadPoint ? "Move point" : "Move vertex";
    }

    /// <inheritdoc />
    public string Description { get; }

    /// <inheritdoc />
    public void Execute() => Apply(target);

    /// <inheritdoc />
    public void Undo() => Apply(original);

    /// <inheritdoc />
    public bool TryCoalesceWith(IUndoableCommand following)
    {
        // Compares entities by reference, not by value. For example, drags of vertex 2 to A and
        // then to B merge into one step whose Undo returns vertex 2 to where it was before A.
        if (following is not MoveVertexCommand other || !ReferenceEquals(other.entity, entity) || other.index != index)
        {
            return false;
        }

        target = other.target;
        return true;
    }

    private void Apply(Coordinate position)
    {
        switch (entity)
        {
            case CadPolygon polygon:
                polygon.MoveVertex(index, position);
                break;

            case CadPolyline polyline:
                polyline.MoveVertex(index, position);
                break;

            case CadPoint point:
                point.MoveTo(position);
                break;

            default:
                // This branch can't be reached, because the constructor already throws for any
                // other entity type.
                return;
        }

        drawing.NotifyGeometryChanged();
    }
}
