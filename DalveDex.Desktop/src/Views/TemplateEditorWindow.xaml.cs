/*
 * Connects a template-design window to its view model: pointer events from the preview, keyboard
 * shortcuts, toolbox drag-and-drop and tagged buttons are all turned into calls on one shared view
 * model, which holds the design and its undo state. The draw toggle switches the preview between
 * drawing a region rectangle and design mode, where pointer input goes to objects or to the
 * drawing viewport. Saving checks the view model for a problem message, builds a SheetTemplate
 * into Result and closes the dialog with a true result, so callers read Result only after
 * ShowDialog returns true.
 */
namespace DalveDex.Desktop.Views;

using System.Windows;
using DalveDex.Desktop.Controls;
using DalveDex.Desktop.ViewModels;
using DalveDex.Layout.Templates;
using Microsoft.Win32;

/// <summary>The visual template editor.</summary>
public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// Assigned once in the constructor and also used as the DataContext, so XAML bindings and
    /// these handlers work on the same state.
    /// </summary>
    private readonly TemplateEditorViewModel viewModel;

    /// <summary>Initializes a new instance of the <see cref="TemplateEditorWindow" /> class.</summary>
    /// <param name="viewModel">The template editor view model.</param>
    public TemplateEditorWindow(TemplateEditorViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        WindowPlacement.Attach(this, null);
        this.viewModel = viewModel;
        this.DataContext = viewModel;
        // Spacing is read once when the window opens; OnRereadSpacingClicked repeats it on
        // request.
        viewModel.RefreshSpacing();
        // A finished rectangle drag on the preview becomes the selected region's position and
        // size, passed on as X, Y, Width and Height.
        this.Preview.RegionDrawn += (_, r) => this.viewModel.SetSelectedFromDrag(r.X, r.Y, r.Width, r.Height);
        this.Preview.DesignPointerChanged += (_, p) =>
        {
            // When the viewport is being edited, pointer input moves the viewport instead of
            // design objects; the flag is read on every event, so it can change between a press
            // and its release.
            if (this.viewModel.EditViewport)
            {
                // Any kind other than Down or Move is treated as a release; the viewport release
                // takes no position, while the object release below passes the final point.
                switch (p.Kind)
                {
                    case DesignPointerKind.Down:
                        this.viewModel.ViewportPointerDown(p.At.X, p.At.Y);
                        break;
                    case DesignPointerKind.Move:
                        this.viewModel.ViewportPointerMove(p.At.X, p.At.Y);
                        break;
                    default:
                        this.viewModel.ViewportPointerUp();
                        break;
                }
            }
            else
            {
                switch (p.Kind)
                {
                    case DesignPointerKind.Down:
                        // Additive is passed only on press, where it decides whether the hit
                        // object joins the selection or replaces it.
                        this.viewModel.PointerDown(p.At.X, p.At.Y, p.Additive);
                        break;
                    case DesignPointerKind.Move:
                        this.viewModel.PointerMove(p.At.X, p.At.Y);
                        break;
                    default:
                        this.viewModel.PointerUp(p.At.X, p.At.Y);
                        break;
                }
            }
        };
        // The highlight of the selected region shows while a region is being drawn; otherwise
        // pointer input goes to the design instruments.
        this.DrawToggle.Checked += (_, _) => this.Preview.IsDesignMode = false;
        this.DrawToggle.Unchecked += (_, _) => this.Preview.IsDesignMode = true;
        // PreviewKeyDown is the tunnelling event, so the window sees keys before focused child
        // controls do.
        this.PreviewKeyDown += this.OnKey;
        this.Preview.AllowDrop = true;
        this.Preview.Drop += this.OnToolboxDrop;
    }

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys typed into a text box or combo box are left alone, so Delete and the arrow keys
        // edit text there rather than the design.
        if (e.OriginalSource is System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox)
        {
            return;
        }

        bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
        // Shift gives the coarse step: Shift+Left calls Nudge(-5, 0), a plain Left calls
        // Nudge(-0.5, 0).
        double step = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? 5 : 0.5;
        switch (e.Key)
        {
            case System.Windows.Input.Key.Delete:
                this.viewModel.DeleteSelection();
                break;
            case System.Windows.Input.Key.Left:
                this.viewModel.Nudge(-step, 0);
                break;
            case System.Windows.Input.Key.Right:
                this.viewModel.Nudge(step, 0);
                break;
            case System.Windows.Input.Key.Up:
                this.viewModel.Nudge(0, -step);
                break;
            case System.Windows.Input.Key.Down:
                this.viewModel.Nudge(0, step);
                break;
            // The when-guards mean a plain D, Z, Y or A falls through to default and returns
            // without marking the key handled.
            case System.Windows.Input.Key.D when ctrl:
                this.viewModel.DuplicateSelection();
                break;
            case System.Windows.Input.Key.Z when ctrl:
                this.viewModel.Undo();
                break;
            case System.Windows.Input.Key.Y when ctrl:
                this.viewModel.Redo();
                break;
            case System.Windows.Input.Key.A when ctrl:
                // The first call passes false, replacing the old selection with entity 0; every
                // later index is added to it. With no entities the loop does nothing, but the key
                // is still marked handled.
                for (int i = 0; i < this.viewModel.Entities.Count; i++)
                {
                    this.viewModel.Select(i, i > 0);
                }

                break;
            default:
                return;
        }

        // Only recognised keys reach this line, so other keys keep their normal routing.
        e.Handled = true;
    }

    /// <summary>Gets the resulting template after the editor closes.</summary>
    public SheetTemplate? Result { get; private set; }

    private void OnAddRegionClicked(object sender, RoutedEventArgs e)
    {
        // A Tag that does not parse as a region kind is ignored; after adding a region the draw
        // toggle is checked, which takes the preview out of design mode so the new region can be
        // drawn.
        if ((sender as FrameworkElement)?.Tag is string tag && Enum.TryParse(tag, out TemplateRegionKind kind))
        {
            this.viewModel.AddRegion(kind);
            this.DrawToggle.IsChecked = true;
        }
    }

    private void OnToolRadio(object sender, RoutedEventArgs e)
    {
        // The null test matters because InitializeComponent runs before the field is assigned, so
        // any handler the XAML raises during loading finds it still null.
        if ((sender as FrameworkElement)?.Tag is string tag
            && Enum.TryParse(tag, out TemplateTool tool)
            && this.viewModel is not null)
        {
            this.viewModel.ActiveTool = tool;
            // Picking a tool unchecks the draw toggle, putting the preview back into design mode
            // so the tool receives pointer input.
            this.DrawToggle.IsChecked = false;
        }
    }

    private void OnActionClicked(object sender, RoutedEventArgs e)
    {
        // Align takes a horizontal and a vertical argument, each -1, 0 or 1 (left/centre/right,
        // top/middle/bottom), with null leaving that axis untouched. Unknown tags do nothing.
        switch ((sender as FrameworkElement)?.Tag as string)
        {
            case "group":
                this.viewModel.GroupSelection(false);
                break;
            case "ungroup":
                this.viewModel.GroupSelection(true);
                break;
            case "front":
                this.viewModel.ReorderSelection(true);
                break;
            case "back":
                this.viewModel.ReorderSelection(false);
                break;
            case "fit":
                this.Preview.FitPage();
                break;
            case "signature":
                this.viewModel.AddSignatureBlock();
                break;
            case "default":
                if (System.Windows.MessageBox.Show(this, "Replace the design with the standard Nigerian survey plan layout for this paper? (Undo brings yours back.)", "Default layout", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.OK)
                {
                    this.viewModel.ApplyDefaultLayout();
                }

                break;
            case "L":
                this.viewModel.Align(-1, null);
                break;
            case "C":
                this.viewModel.Align(0, null);
                break;
            case "R":
                this.viewModel.Align(1, null);
                break;
            case "T":
                this.viewModel.Align(null, -1);
                break;
            case "M":
                this.viewModel.Align(null, 0);
                break;
            case "B":
                this.viewModel.Align(null, 1);
                break;
            case "dx":
                this.viewModel.Distribute(true);
                break;
            case "dy":
                this.viewModel.Distribute(false);
                break;
            case "dup":
                this.viewModel.DuplicateSelection();
                break;
            case "del":
                this.viewModel.DeleteSelection();
                break;
            case "lock":
                // Checkpoint runs before the lock and hide toggles here; the matching buttons in
                // OnObjectClicked call the toggles without it.
                this.viewModel.Checkpoint();
                this.viewModel.ToggleLockSelected();
                break;
            case "hide":
                this.viewModel.Checkpoint();
                this.viewModel.ToggleHideSelected();
                break;
            case "undo":
                this.viewModel.Undo();
                break;
            case "redo":
                this.viewModel.Redo();
                break;
        }

        // Focus moves back to the preview so the keys that follow are not swallowed by the TextBox
        // and ComboBox check in OnKey.
        this.Preview.Focus();
    }

    private void OnChooseLogoClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Logo image",
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog leaves the selected
        // object unchanged.
        if (dialog.ShowDialog(this) == true)
        {
            // The whole file is read into memory and handed to the currently selected object.
            this.viewModel.SetSelectedImage(System.IO.File.ReadAllBytes(dialog.FileName));
        }
    }

    private void OnToolboxDrag(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed
            && this.Toolbox.SelectedItem is System.Windows.Controls.ListBoxItem item
            && item.Content is string label)
        {
            // The format name must match the one OnToolboxDrop reads; the payload is the list
            // item's label text, which the drop handler maps to a tool.
            System.Windows.DragDrop.DoDragDrop(
                this.Toolbox,
                new System.Windows.DataObject("BRIDADEX.TemplateTool", label),
                System.Windows.DragDropEffects.Copy);
        }
    }

    private void OnToolboxDrop(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetData("BRIDADEX.TemplateTool") is not string label)
        {
            return;
        }

        // PaperPosition yields null for a drop outside the paper; otherwise the point is a
        // fraction of the paper size, as the 0.98 clamps and millimetre divisions below rely on.
        System.Windows.Point? paper = this.Preview.PaperPosition(e.GetPosition(this.Preview));
        if (paper is not { } p)
        {
            return;
        }

        // Labels that match no graphic tool, including every placeholder label below, are placed
        // as text.
        TemplateTool tool = label switch
        {
            "North arrow" => TemplateTool.NorthArrow,
            "Scale bar" => TemplateTool.ScaleBar,
            "Coordinate table" => TemplateTool.CoordinateTable,
            "Company logo" => TemplateTool.Logo,
            "Bearing and distance table" => TemplateTool.BearingDistanceTable,
            "Line" => TemplateTool.Line,
            "Rectangle" => TemplateTool.Rectangle,
            _ => TemplateTool.Text,
        };
        // Placeholder labels become tokens in braces; any other label gets plain "Text", which the
        // seal and legend checks then override.
        this.viewModel.NewText = label switch
        {
            "Client name" => "{CLIENT}",
            "Project title" => "{PROJECT_NAME}",
            "Survey location" => "{LOCATION}",
            "Street" => "{STREET}",
            "Town" => "{TOWN}",
            "LGA" => "{LGA}",
            "State" => "{STATE}",
            "Surveyor name" => "{SURVEYOR}",
            "Registration" => "{REGISTRATION}",
            "Firm" => "{FIRM}",
            "Scale text" => "{SCALE}",
            "Area information" => "{AREA}",
            "Signature area" => "Signature: ____________________",
            _ => "Text",
        };
        if (label == "Surveyor seal placeholder")
        {
            this.viewModel.NewText = "SURVEYOR SEAL";
        }

        if (label == "Legend")
        {
            this.viewModel.NewText = "LEGEND — edit symbols and notes";
        }

        if (label == "Parcel viewport")
        {
            this.viewModel.AddRegion(TemplateRegionKind.DrawingArea);
            // The viewport starts at the drop point and is at most half the paper in each
            // direction, clipped to 0.98: a drop at (0.7, 0.3) gives width 0.28 and height 0.5.
            this.viewModel.SetSelectedFromDrag(p.X, p.Y, System.Math.Min(0.5, 0.98 - p.X), System.Math.Min(0.5, 0.98 - p.Y));
            e.Handled = true;
            return;
        }

        // Place a default block at the drop point.
        SheetTemplate paperTemplate = this.viewModel.Build();
        this.viewModel.ActiveTool = tool;
        // Text is placed as a zero-size gesture at the drop point; other tools get a 35 by 20 mm
        // box converted to fractions, so on 297 mm wide paper a drop at x = 0.2 ends at about
        // 0.318, never beyond 0.98.
        this.viewModel.ApplyGesture(
            p.X,
            p.Y,
            tool == TemplateTool.Text ? p.X : System.Math.Min(0.98, p.X + (35 / paperTemplate.PaperWidthMillimetres)),
            tool == TemplateTool.Text ? p.Y : System.Math.Min(0.98, p.Y + (20 / paperTemplate.PaperHeightMillimetres)));
        // The tool is reset at once so later clicks select rather than draw another block.
        this.viewModel.ActiveTool = TemplateTool.Select;
        if (tool == TemplateTool.Logo)
        {
            // For a logo, the file picker opens right away and its image goes to whatever object
            // ApplyGesture left selected.
            this.OnChooseLogoClicked(sender, new RoutedEventArgs());
        }

        e.Handled = true;
    }

    private void OnFitDrawingAreaClicked(object sender, RoutedEventArgs e)
        => this.viewModel.FitDrawingAreaToAvailableSpace();

    private void OnResetDrawingAreaClicked(object sender, RoutedEventArgs e)
        => this.viewModel.ResetDrawingAreaToFullPaper();

    private void OnRemoveRegionClicked(object sender, RoutedEventArgs e)
        => this.viewModel.RemoveSelected();

    private void OnChangePaperClicked(object sender, RoutedEventArgs e)
    {
        if (this.PaperBox.SelectedItem is not string paper)
        {
            return;
        }
        // Both sizes use the current culture's number format; if parsing fails the out value is 0,
        // and it is passed on either way.
        _ = double.TryParse(
            this.CustomWidthBox.Text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture,
            out double width);
        _ = double.TryParse(
            this.CustomHeightBox.Text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture,
            out double height);
        MessageBoxResult result = System.Windows.MessageBox.Show(
            this,
            "Resize the drawing viewport to the full new paper? Other template objects keep their positions and dimensions in millimetres. Objects outside the new paper will need your adjustment.",
            "Change paper",
            System.Windows.MessageBoxButton.YesNoCancel,
            System.Windows.MessageBoxImage.Question);
        // Yes also resizes the drawing viewport to the full new paper, No changes the paper but
        // keeps the viewport, and Cancel changes nothing.
        if (result != System.Windows.MessageBoxResult.Cancel)
        {
            this.viewModel.ResizePaperPreservingElements(
                paper,
                this.LandscapeBox.IsChecked == true,
                result == System.Windows.MessageBoxResult.Yes,
                width,
                height);
        }
    }

    private void OnToolChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Switching to any tool other than Select or Region leaves region drawing so the tool gets
        // pointer input.
        if (this.viewModel.ActiveTool is not TemplateTool.Select and not TemplateTool.Region)
        {
            this.DrawToggle.IsChecked = false;
        }
    }

    private void OnObjectClicked(object sender, RoutedEventArgs e)
    {
        // Uses the per-object variants of the toolbar actions, without a checkpoint and without
        // returning focus to the preview.
        switch ((sender as FrameworkElement)?.Tag as string)
        {
            case "dup":
                this.viewModel.DuplicateSelected();
                break;
            case "del":
                this.viewModel.DeleteSelected();
                break;
            case "lock":
                this.viewModel.ToggleLockSelected();
                break;
            case "hide":
                this.viewModel.ToggleHideSelected();
                break;
            case "L":
                this.viewModel.AlignSelected(-1, null);
                break;
            case "C":
                this.viewModel.AlignSelected(0, null);
                break;
            case "R":
                this.viewModel.AlignSelected(1, null);
                break;
            case "T":
                this.viewModel.AlignSelected(null, -1);
                break;
            case "M":
                this.viewModel.AlignSelected(null, 0);
                break;
            case "B":
                this.viewModel.AlignSelected(null, 1);
                break;
            case "dx":
                this.viewModel.DistributeTexts(true);
                break;
            case "dy":
                this.viewModel.DistributeTexts(false);
                break;
        }
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // A non-empty problem message blocks saving; it is shown and the window stays open.
        if (this.viewModel.Problem.Length > 0)
        {
            System.Windows.MessageBox.Show(this, this.viewModel.Problem, "Template", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // Result is set before DialogResult because setting DialogResult closes the modal window
        // and returns control to the caller.
        this.Result = this.viewModel.Build();
        this.DialogResult = true;
    }

    private void OnRereadSpacingClicked(object sender, RoutedEventArgs e) => this.viewModel.RefreshSpacing();
}
