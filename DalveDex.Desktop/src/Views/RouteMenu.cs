/*
 * Builds and immediately opens a context menu for one hit on the route overlay, choosing its items
 * by the hit's kind. Peg and leg items change the route through overlay.Edit, which receives the
 * shared command history and a text label. Annotation items hand off to the optional callbacks.
 * Any other hit offers every parcel point as the new entry or exit. Every item is disabled while
 * the overlay is locked, and a separator plus a regenerate item always end the menu.
 */
using System.Windows;
using System.Windows.Controls;
using DalveDex.Core.Commands;
using DalveDex.Desktop.Canvas;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Views;

/// <summary>A shared menu for route geometry and its named-point records.</summary>
public static class RouteMenu
{
    public static void Show(Window owner, UIElement target, ControlOverlay overlay, CommandHistory history,
        OverlayHit hit, Coordinate at, IReadOnlyList<SurveyPoint> parcel, Action regenerate,
        Action<string>? automaticAnnotation = null, Action<string>? editLeader = null)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        ArgumentNullException.ThrowIfNull(parcel);
        var menu = new ContextMenu { PlacementTarget = target };
        void Item(string header, Action action)
        { var i = new MenuItem { Header = header, IsEnabled = !overlay.IsLocked }; i.Click += (_, _) => { action(); target.Focus(); }; menu.Items.Add(i); }
        switch (hit.Kind)
        {
            case OverlayHitKind.Peg:
            { var p = hit.Peg!.Value; var name = overlay.Route?.Pegs(p.Leg)[p.Index].Name ?? "NL";
                Item("Insert NL before", () => overlay.Edit(history, "insert NL before", r => r.InsertPeg(p.Leg, p.Index, false)));
                Item("Insert NL after", () => overlay.Edit(history, "insert NL after", r => r.InsertPeg(p.Leg, p.Index, true)));
                Item("Delete " + name, () => { overlay.Edit(history, "delete " + name, r => r.DeletePeg(p.Leg, p.Index)); overlay.Select(null); });
                Item("Rename " + name + "…", () =>
                {
                    var ask = new TextInputWindow("Rename NL", "New name:", name) { Owner = owner };
                    if (ask.ShowDialog() != true || ask.Value.Length == 0) return;
                    try { overlay.Edit(history, "rename " + name + " to " + ask.Value, r => r.RenamePeg(p.Leg, p.Index, ask.Value)); }
                    catch (ArgumentException ex) { MessageBox.Show(owner, ex.Message.Split(" (Parameter")[0], "Rename NL", MessageBoxButton.OK, MessageBoxImage.Information); }
                });
                // The offsets -1 and 1 move the peg one place toward the start or the end of its
                // leg's sequence.
                Item("Move earlier in the route", () => overlay.Edit(history, "reorder " + name, r => r.ReorderPeg(p.Leg, p.Index, -1)));
                Item("Move later in the route", () => overlay.Edit(history, "reorder " + name, r => r.ReorderPeg(p.Leg, p.Index, 1)));
                break;
            }
            case OverlayHitKind.Leg:
                // The new peg is placed at the clicked coordinate, on the leg identified by the
                // hit's half and index.
                Item("Split leg here (new NL)", () => overlay.Edit(history, "split leg", r => r.SplitLeg(hit.Half, hit.Index, at)));
                break;
            case OverlayHitKind.Annotation when hit.Key is not null:
                // The annotation is selected before the menu opens, so it stays highlighted while
                // the user chooses.
                var notation = hit.Key; overlay.SelectAnnotation(notation);
                // Leaders can be edited only for the "cal" annotation and for keys starting with
                // "leg:".
                if (editLeader is not null && (notation == "cal" || notation.StartsWith("leg:", StringComparison.Ordinal)))
                    Item("Edit leader…", () => editLeader(notation));
                if (automaticAnnotation is not null)
                    Item("Place " + ControlOverlay.Describe(notation) + " automatically", () => automaticAnnotation(notation));
                break;
            // Reached for entry and exit hits and for any other kind, including an annotation hit
            // without a key. Only EntryPoint hits reassign the entry; all others reassign the
            // exit.
            default:
                foreach (var p in parcel)
                {
                    var entry = hit.Kind == OverlayHitKind.EntryPoint;
                    Item($"Make {p.Id} the {(entry ? "entry" : "exit")} point", () => overlay.Reassign(history, entry, p.Id));
                }
                break;
        }
        menu.Items.Add(new Separator());
        Item("Regenerate route…", regenerate);
        menu.IsOpen = true;
    }
}
