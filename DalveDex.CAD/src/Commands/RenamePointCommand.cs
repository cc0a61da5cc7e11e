using DalveDex.Core.Commands;

namespace DalveDex.CAD.Commands;

/// <summary>Undoable rename of a surveyed <see cref="CadPoint"/>'s identifier.</summary>
public sealed class RenamePointCommand : IUndoableCommand
{
    private readonly CadPoint point;
    private readonly string? original;
    private readonly string? replacement;

    /// <summary>Creates a command renaming <paramref name="point"/> to <paramref name="pointId"/>.</summary>
    public RenamePointCommand(CadPoint point, string? pointId)
    {
        ArgumentNullException.ThrowIfNull(point);
        this.point = point;
        // Read at construction, so the command must be created before the point is renamed
        // elsewhere; null means the point had no ID and undo restores that.
        original = point.PointId;
        replacement = pointId;
        // A null ID shows as "point" or "unnamed", for example "Rename point to P12".
        Description = "Rename " + (point.PointId ?? "point") + " to " + (pointId ?? "unnamed");
    }

    /// <inheritdoc />
    public string Description { get; }

    /// <inheritdoc />
    public void Execute() => point.Rename(replacement);

    /// <inheritdoc />
    public void Undo() => point.Rename(original);
}
