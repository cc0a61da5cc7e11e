namespace DalveDex.Core.Commands;

/// <summary>A command that can absorb an immediately following equivalent command instead of stacking beside it.</summary>
/// <remarks>
/// Each valid keystroke in a distance box can be a command; coalescing lets one typed value undo as one step.
/// The command itself decides what counts as "the same" act.
/// </remarks>
public interface ICoalescableCommand : IUndoableCommand
{
    /// <summary>
    /// Absorbs <paramref name="following"/> if and only if that makes both the same user act. When true, the pair
    /// behaves as one step: one undo reverts both to this command's <see cref="IUndoableCommand.Undo"/> state and
    /// one redo reapplies the latter. <paramref name="following"/> has already been executed when this is called.
    /// </summary>
    bool TryCoalesceWith(IUndoableCommand following);
}
