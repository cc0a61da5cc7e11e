namespace DalveDex.Core.Commands;

/// <summary>A document mutation with an inverse.</summary>
public interface IUndoableCommand
{
    /// <summary>A short human name for an Edit menu: "Edit Back Azimuth", "Move Text".</summary>
    string Description { get; }

    /// <summary>
    /// Redo calls Execute again on the same instance, so Execute must be repeatable after Undo.
    /// </summary>
    void Execute();
    void Undo();
}
