/*
 * Exercises the undo and redo history through two small in-memory commands. SetValue appends an
 * int to a list and removes it again. Type overwrites a one-item string box and can absorb a later
 * Type into itself. The tests check undo and redo order, the dirty mark set by MarkClean, how
 * often Changed fires, dropping the oldest step past a capacity, merging of consecutive edits,
 * refusal of a command that records another while executing, and Clear.
 */
using DalveDex.Core.Commands;

namespace DalveDex.Tests.Core;

public class CommandHistoryTests
{
    /// <summary>
    /// Undo removes the last list item, so it is only correct when commands are undone in reverse
    /// order of execution.
    /// </summary>
    private sealed class SetValue(List<int> document, int value) : IUndoableCommand
    {
        public string Description => $"Set {value}";
        public void Execute() => document.Add(value);
        public void Undo() => document.RemoveAt(document.Count - 1);
    }

    /// <summary>Typing into one box: a following Type absorbs into this one.</summary>
    private sealed class Type(List<string> box, string text) : ICoalescableCommand
    {
        /// <summary>
        /// The starting text is captured once, at construction. After a merge, undo therefore
        /// returns to the text from before the first Type in the chain. Example: an empty box, then
        /// "1", "12", "125" gives before "" and after "125".
        /// </summary>
        private readonly string before = box.Count > 0 ? box[0] : string.Empty;
        private string after = text;
        public string Description => "Type";
        public void Execute() { box.Clear(); box.Add(after); }
        public void Undo() { box.Clear(); box.Add(before); }
        /// <summary>
        /// Only another Type is absorbed, and only its final text is kept; any other command
        /// returns false and stays a separate step.
        /// </summary>
        public bool TryCoalesceWith(IUndoableCommand following)
        {
            if (following is not Type next) return false;
            after = next.after;
            return true;
        }
    }

    [Fact]
    public void Undo_and_redo_walk_the_history_and_track_dirtiness()
    {
        var document = new List<int>();
        var history = new CommandHistory();
        var changes = 0;
        // Counts Changed events so the final assertion can check that each of the seven history
        // calls below raised exactly one.
        history.Changed += (_, _) => changes++;

        history.Execute(new SetValue(document, 1));
        history.Execute(new SetValue(document, 2));
        history.MarkClean();
        Assert.False(history.IsDirty);

        Assert.Equal("Set 2", history.Undo());
        Assert.Equal([1], document);
        Assert.True(history.IsDirty);
        Assert.Equal("Set 2", history.Redo());
        Assert.Equal([1, 2], document);

        history.Undo();
        history.Execute(new SetValue(document, 3));
        Assert.False(history.CanRedo);
        // Executing "Set 3" after undoing "Set 2" discards the redo entry, so the undo list,
        // oldest first, skips "Set 2".
        Assert.Equal(["Set 1", "Set 3"], history.UndoDescriptions);
        // Seven matches the calls above: two Execute, MarkClean, Undo, Redo, Undo and Execute.
        Assert.Equal(7, changes);
    }

    [Fact]
    public void The_oldest_step_is_dropped_past_capacity()
    {
        var document = new List<int>();
        var history = new CommandHistory(capacity: 2);
        // With capacity 2 the third Execute pushes "Set 1" out of the history, while its change
        // stays applied to the list.
        for (var i = 1; i <= 3; i++) history.Execute(new SetValue(document, i));

        Assert.Equal(["Set 2", "Set 3"], history.UndoDescriptions);
        history.Undo();
        history.Undo();
        // Both remaining steps are undone, so a third Undo returns null and the list still holds
        // the value from the dropped step.
        Assert.Null(history.Undo());
        Assert.Equal([1], document);
    }

    [Fact]
    public void Coalesced_edits_undo_as_one_step()
    {
        var box = new List<string>();
        var history = new CommandHistory();
        history.Execute(new Type(box, "1"));
        history.Execute(new Type(box, "12"));
        history.Execute(new Type(box, "125"));

        // Three Types merge into one entry, so one Undo restores "" and one Redo restores "125".
        Assert.Single(history.UndoDescriptions);
        history.Undo();
        Assert.Equal([""], box);
        history.Redo();
        Assert.Equal(["125"], box);
    }

    [Fact]
    public void A_command_that_records_another_while_applying_is_refused()
    {
        var history = new CommandHistory();
        var nested = new Nested(history);

        // Nested calls history.Execute from inside its own Execute; the history throws and records
        // neither command.
        Assert.Throws<InvalidOperationException>(() => history.Execute(nested));
        Assert.False(history.CanUndo);
        // The flag is released, so the next edit is accepted.
        history.Execute(new SetValue([], 1));
        Assert.True(history.CanUndo);
    }

    [Fact]
    public void Clear_forgets_both_stacks_and_the_dirty_mark()
    {
        var history = new CommandHistory();
        history.Execute(new SetValue([], 1));
        history.Execute(new SetValue([], 2));
        history.Undo();

        history.Clear();

        Assert.False(history.CanUndo || history.CanRedo || history.IsDirty);
    }

    private sealed class Nested(CommandHistory history) : IUndoableCommand
    {
        public string Description => "Nested";
        public void Execute() => history.Execute(new SetValue([], 0));
        public void Undo() { }
    }
}
