using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Ctrl+Z / Ctrl+Shift+Z / Ctrl+Y on an editor window run that window's own
/// undo and redo. While focus is in editable text, the text keeps its native
/// history.
/// </summary>
public static class EditorUndoShortcuts
{
    /// <summary>True while focus is inside editable text (or an editable combo's field).</summary>
    public static bool TextHasFocus
    {
        get
        {
            // Keyboard focus may sit on a child of an editable combo, such as its inner text part,
            // hence the parent walk below.
            var focused = Keyboard.FocusedElement;
            return focused is TextBoxBase
                || focused is PasswordBox
                || focused is ComboBox { IsEditable: true } combo && combo.IsKeyboardFocusWithin
                || focused is DependencyObject d && IsInsideEditableCombo(d);
        }
    }

    /// <summary>Installs Ctrl+Z, Ctrl+Shift+Z and Ctrl+Y on <paramref name="window"/>.</summary>
    public static void Attach(
        Window window,
        Action undo,
        Action redo,
        Func<bool>? canUndo = null,
        Func<bool>? canRedo = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(undo);
        ArgumentNullException.ThrowIfNull(redo);

        // CanExecute is false while text has focus, so the key gesture is not handled and the text
        // box's own undo runs instead.
        var undoCommand = new DelegateCommand(undo, () => !TextHasFocus && (canUndo?.Invoke() ?? true));
        var redoCommand = new DelegateCommand(redo, () => !TextHasFocus && (canRedo?.Invoke() ?? true));

        window.InputBindings.Add(new KeyBinding(undoCommand, new KeyGesture(Key.Z, ModifierKeys.Control)));
        window.InputBindings.Add(new KeyBinding(redoCommand, new KeyGesture(Key.Y, ModifierKeys.Control)));
        // Ctrl+Shift+Z and Ctrl+Y share one redo command so both obey the same conditions.
        window.InputBindings.Add(new KeyBinding(redoCommand, new KeyGesture(Key.Z, ModifierKeys.Control | ModifierKeys.Shift)));
    }

    private static bool IsInsideEditableCombo(DependencyObject d)
    {
        // The walk climbs the visual tree up to the root and stops at the first editable combo.
        for (DependencyObject? node = d; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ComboBox { IsEditable: true })
            {
                return true;
            }
        }

        return false;
    }
}
