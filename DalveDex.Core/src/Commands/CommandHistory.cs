namespace DalveDex.Core.Commands;

/// <summary>
/// One history of document mutations: an undo stack, a redo stack and one dirty marker. Feature edits and drawing
/// edits share it, so undo always reverts the most recent edit first.
/// </summary>
public sealed class CommandHistory
{
    /// <summary>The default undo depth.</summary>
    public const int DefaultCapacity = 100;

    /// <summary>
    /// Set while a command's Execute or Undo runs, so a command that tries to record another edit
    /// from inside itself is refused instead of corrupting the stacks.
    /// </summary>
    private bool isApplying;
    private readonly List<IUndoableCommand> undoable = [];
    private readonly List<IUndoableCommand> redoable = [];

    public CommandHistory(int capacity = DefaultCapacity)
    {
        // Zero would drop every command the moment it was added, leaving nothing to undo.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        Capacity = capacity;
    }

    /// <summary>Maximum commands retained. Older ones are dropped, never silently persisted.</summary>
    public int Capacity { get; }

    public bool CanUndo => undoable.Count > 0;
    public bool CanRedo => redoable.Count > 0;
    public string? UndoDescription => CanUndo ? undoable[^1].Description : null;
    public string? RedoDescription => CanRedo ? redoable[^1].Description : null;

    /// <summary>Undo descriptions, oldest first, for building an undo list. No reflection: commands say what they are.</summary>
    public IReadOnlyList<string> UndoDescriptions
    {
        get
        {
            // A fresh list each call, so a caller holding it never sees later edits or can alter
            // the stack.
            var names = new List<string>();
            names.AddRange(undoable.Select(command => command.Description));
            return names;
        }
    }

    public IReadOnlyList<string> RedoDescriptions
    {
        get
        {
            var names = new List<string>();
            names.AddRange(redoable.Select(command => command.Description));
            return names;
        }
    }

    /// <summary>
    /// True once anything happens that should cost the user when it is lost. Starts false: a freshly loaded file may
    /// leave the application without asking.
    /// </summary>
    public bool IsDirty { get; private set; }

    public event EventHandler? Changed;

    /// <summary>
    /// Applies a command and records it. When the previous command is coalescable and absorbs the new one, the pair
    /// stays a single undo step, so the user undoes a typed number, not each keystroke.
    /// A redoable future is discarded, as in every application.
    /// </summary>
    public void Execute(IUndoableCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only Execute checks the flag; Undo and Redo set it but do not refuse re-entry
        // themselves.
        if (isApplying) throw new InvalidOperationException("A command cannot be executed while another command is being applied.");

        Diagnostics.AppDiagnostics.Breadcrumb("Edit: " + command.Description);

        isApplying = true;
        try { command.Execute(); }
        finally { isApplying = false; }

        // Cleared after the command runs: if Execute throws, the redo future and the undo stack
        // are left as they were.
        redoable.Clear();

        // The new command is already applied; when the prior absorbs it, it is never pushed, so
        // one undo reverts both. Capacity cannot grow on this path.
        if (undoable.Count > 0 && undoable[^1] is ICoalescableCommand prior && prior.TryCoalesceWith(command))
        {
            IsDirty = true;
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The oldest step goes first, e.g. with capacity 100 the 101st edit drops edit 1 and it
        // can no longer be undone.
        undoable.Add(command);
        while (undoable.Count > Capacity) undoable.RemoveAt(0);

        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public string? Undo()
    {
        if (!CanUndo) return null;
        var command = undoable[^1];
        // Popped before Undo runs: if Undo throws, the command is lost from both stacks rather
        // than retried.
        undoable.RemoveAt(undoable.Count - 1);
        Diagnostics.AppDiagnostics.Breadcrumb("Undo: " + command.Description);

        isApplying = true;
        try { command.Undo(); }
        finally { isApplying = false; }

        redoable.Add(command);
        // Undoing past a save point still counts as a change, so any undo after MarkClean makes
        // the document dirty.
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
        return command.Description;
    }

    public string? Redo()
    {
        if (!CanRedo) return null;
        var command = redoable[^1];
        redoable.RemoveAt(redoable.Count - 1);
        Diagnostics.AppDiagnostics.Breadcrumb("Redo: " + command.Description);

        isApplying = true;
        try { command.Execute(); }
        finally { isApplying = false; }

        undoable.Add(command);
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
        return command.Description;
    }

    /// <summary>Forgets the stacks. Opening a new project does this: its history is not the old project's.</summary>
    public void Clear()
    {
        // Changed is raised only when there was history to forget; a dirty flag alone is reset
        // silently.
        var hadHistory = undoable.Count > 0 || redoable.Count > 0;
        undoable.Clear();
        redoable.Clear();
        IsDirty = false;
        if (hadHistory) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Marks the current state as saved. Undo remains available afterwards; any later undo or redo makes the
    /// document dirty again.
    /// </summary>
    public void MarkClean()
    {
        // No event when already clean, so listeners are not refreshed for nothing.
        if (IsDirty is false) return;
        IsDirty = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
