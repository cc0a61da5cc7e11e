/*
 * Runs the window where a survey plan sheet is laid out, edited and passed on to export or
 * printing. The constructor wires the preview's drag, pick and zoom events to handlers, and most
 * buttons forward straight to the view model. Each draggable element follows the same order of
 * calls. The first drag event records a start position, each later event previews start plus
 * offset, and the completion event commits from that start and clears it. Export and printing stop
 * when there is no document, and again when the template fit check reports a problem.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DalveDex.Desktop.ViewModels;
using DalveDex.Export;
using DalveDex.Export.Templates;
using DalveDex.Layout;

namespace DalveDex.Desktop.Views
{
    /// <summary>
    /// Window for composing and exporting the printable survey plan.
    /// </summary>
    public partial class NormalSurveyPlanWindow : Window
    {
        /// <summary>
        /// The same object is set as DataContext in the constructor; CommitArea reads DataContext
        /// instead and does nothing when it no longer holds a SurveyPlanViewModel.
        /// </summary>
        private readonly SurveyPlanViewModel viewModel;
        /// <summary>
        /// Drag start positions, one per draggable element. Each is null between drags, filled by
        /// the first drag event and cleared on completion; a value left set would make the next
        /// drag start from the old position.
        /// </summary>
        private (double X, double Y)? dragOrigin;
        private (double X, double Y)? controlMapOrigin;
        private (double X, double Y)? titleBlockOrigin;
        /// <summary>
        /// The scale bar keeps a whole captured layout rather than an X and Y pair, because its
        /// commit takes the layout state the drag began from.
        /// </summary>
        private PlanLayoutState? scaleBarStart;
        private (double X, double Y)? legTableOrigin;
        private (double X, double Y)? referenceOrigin;

        public NormalSurveyPlanWindow(SurveyPlanViewModel viewModel)
        {
            ArgumentNullException.ThrowIfNull(viewModel);
            InitializeComponent();
            WindowPlacement.Attach(this, null);
            this.viewModel = viewModel;
            DataContext = viewModel;
            StyleNormal.IsChecked = !viewModel.IsBlueAppearance;
            Preview.ParcelDragged += OnParcelDragged;
            Preview.PagePicked += OnPagePicked;
            Preview.ParcelDragCompleted += OnParcelDragCompleted;
            Preview.ControlMapDragged += OnControlMapDragged;
            Preview.ScaleBarDragged += OnScaleBarDragged;
            Preview.ScaleBarDragCompleted += OnScaleBarDragCompleted;
            Preview.TitleBlockDragged += OnTitleBlockDragged;
            Preview.TitleBlockDragCompleted += OnTitleBlockDragCompleted;
            Preview.LegTableDragged += OnLegTableDragged;
            Preview.LegTableDragCompleted += OnLegTableDragCompleted;
            Preview.ReferenceDragged += OnReferenceDragged;
            Preview.ReferenceDragCompleted += OnReferenceDragCompleted;
            // The control map has no commit step: it moves directly through MoveControlMapTo while
            // dragging, so completion only clears its start position.
            Preview.ControlMapDragCompleted += (_, _) => controlMapOrigin = null;
            // The zoom is rounded to a whole percent: 85.6 while fitted shows "86% fit", and after
            // a manual zoom only "86%".
            Preview.ZoomChanged += (_, _) => ZoomText.Text = Preview.IsFitted
                ? $"{Preview.ZoomPercent:0}% fit"
                : $"{Preview.ZoomPercent:0}%";
            // Keyboard undo and redo act on the one layout edit history that the parcel and title
            // block Undo and Redo buttons share.
            EditorUndoShortcuts.Attach(this, viewModel.UndoPosition, viewModel.RedoPosition,
                () => viewModel.CanUndoPosition, () => viewModel.CanRedoPosition);
        }

        // A typed state or local government area is committed when non-empty;
        // otherwise the box falls back to the saved value.
        private void OnAreaBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // One handler serves both area boxes; only a ComboBox sender is committed.
            if (sender is ComboBox box)
            {
                CommitArea(box);
            }
        }

        private void OnAreaBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter commits without leaving the box; every other key is left to the combo box.
            if (e.Key == System.Windows.Input.Key.Enter && sender is ComboBox box)
            {
                CommitArea(box);
            }
        }

        private void CommitArea(ComboBox box)
        {
            if (DataContext is not SurveyPlanViewModel viewModel)
            {
                return;
            }

            // Example: typing "  North  " in the state box stores "North", and the box, whose text
            // still differs from that, is rewritten to "North". Typing only spaces stores nothing,
            // and the box is reset to whatever the view model still holds.
            string text = box.Text?.Trim() ?? string.Empty;
            // The box is told apart by reference, so any box other than StateBox is treated as the
            // local government box.
            bool isStateBox = ReferenceEquals(box, StateBox);
            if (text.Length > 0)
            {
                if (isStateBox)
                {
                    viewModel.StateSelection = text;
                }
                else
                {
                    viewModel.LocalGovernmentSelection = text;
                }
            }

            string saved = isStateBox ? viewModel.StateSelection : viewModel.LocalGovernmentSelection;
            // The comparison is ordinal, so a difference in case or spacing rewrites the box; when
            // the text already matches, Text is left alone.
            if (!string.Equals(box.Text, saved ?? string.Empty, StringComparison.Ordinal))
            {
                box.Text = saved ?? string.Empty;
            }
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnZoomInClicked(object sender, RoutedEventArgs e)
        {
            Preview.ZoomIn();
        }

        private void OnZoomOutClicked(object sender, RoutedEventArgs e)
        {
            Preview.ZoomOut();
        }

        private void OnFitClicked(object sender, RoutedEventArgs e)
        {
            Preview.FitPage();
        }

        private void OnActualSizeClicked(object sender, RoutedEventArgs e)
        {
            Preview.ActualSize();
        }

        private void OnZoomParcelClicked(object sender, RoutedEventArgs e)
        {
            // Without a layout the button does nothing.
            if (viewModel.Layout is { } layout)
            {
                Preview.ZoomToRegion(layout.Drawing);
            }
        }

        private void OnScaleBarDragged(object? sender, Vector moved)
        {
            // The start is captured only on the first drag event, and moved is added to that fixed
            // start each time, so moved is used as the total offset since the drag began. Example:
            // a bar starting at (40, 12) with moved (5, -3) previews at (45, 9); a later moved of
            // (8, -6) previews at (48, 6).
            scaleBarStart ??= viewModel.CaptureLayout();
            viewModel.PreviewScaleBarAt(scaleBarStart.BarX + moved.X,
                                        scaleBarStart.BarY + moved.Y);
        }

        private void OnScaleBarDragCompleted(object? sender, EventArgs e)
        {
            // A completion with no drag event before it commits nothing; the start is cleared
            // either way so the next drag captures afresh.
            if (scaleBarStart is { } start)
            {
                viewModel.CommitLayoutDrag(start, "Move scale bar");
            }
            scaleBarStart = null;
        }

        private void OnAlignGroupClicked(object sender, RoutedEventArgs e)
        {
            // A missing or non-numeric tag falls back to mode 0, which is the same as "Align
            // centre".
            int mode = (sender as FrameworkElement)?.Tag is string tag
                       && int.TryParse(tag, out int parsed) ? parsed : 0;
            // A parsed tag is passed through unchecked, so any integer, including one outside the
            // buttons' own values, reaches the view model.
            viewModel.AlignTitleBlockGroup(mode);
        }

        private void OnNudgeGroupClicked(object sender, RoutedEventArgs e)
        {
            // The tag holds "dx,dy" in invariant culture, so "2,-0.5" nudges by 2 and -0.5. A
            // missing tag becomes a zero nudge, and any other shape, such as three parts from a
            // comma decimal, is ignored.
            string tag = ((sender as FrameworkElement)?.Tag as string) ?? "0,0";
            string[] parts = tag.Split(',');
            if (parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double dx)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double dy))
            {
                viewModel.NudgeTitleBlock(dx, dy);
            }
        }

        private void OnSpacingClicked(object sender, RoutedEventArgs e)
        {
            // A missing or non-numeric tag gives a step of 0, which is still passed on to the view
            // model.
            double step = double.TryParse((sender as FrameworkElement)?.Tag as string,
                                          NumberStyles.Float, CultureInfo.InvariantCulture,
                                          out double parsed) ? parsed : 0;
            viewModel.AdjustScaleBarSpacing(step);
        }

        private void OnLinkScaleBarClicked(object sender, RoutedEventArgs e)
        {
            // An indeterminate check box, whose IsChecked is null, counts as unlinked.
            viewModel.SetScaleBarLinked(sender is CheckBox checkBox && checkBox.IsChecked == true);
        }

        private void OnTitleBlockDragged(object? sender, Vector moved)
        {
            // Same start-plus-offset pattern as the scale bar, but only the title block's X and Y
            // are captured.
            titleBlockOrigin ??= (viewModel.TitleBlockX, viewModel.TitleBlockY);
            viewModel.PreviewTitleBlockAt(titleBlockOrigin.Value.X + moved.X,
                                          titleBlockOrigin.Value.Y + moved.Y);
        }

        private void OnTitleBlockDragCompleted(object? sender, EventArgs e)
        {
            // The pattern matches only when a start was recorded; the commit receives that start,
            // so the committed edit runs from where the drag began rather than from the last
            // preview.
            if (titleBlockOrigin is (var startX, var startY))
            {
                viewModel.CommitTitleBlockDrag(startX, startY);
            }
            titleBlockOrigin = null;
        }

        private void OnLegTableDragged(object? sender, Vector moved)
        {
            // Same pattern as the title block, using the leg table's own position.
            legTableOrigin ??= (viewModel.LegTableX, viewModel.LegTableY);
            viewModel.PreviewLegTableAt(legTableOrigin.Value.X + moved.X,
                                        legTableOrigin.Value.Y + moved.Y);
        }

        private void OnLegTableDragCompleted(object? sender, EventArgs e)
        {
            if (legTableOrigin is (var startX, var startY))
            {
                viewModel.CommitLegTableDrag(startX, startY);
            }
            legTableOrigin = null;
        }

        private void OnReferenceDragged(object? sender, Vector moved)
        {
            // Same pattern again, for the reference block's position.
            referenceOrigin ??= (viewModel.ReferenceX, viewModel.ReferenceY);
            viewModel.PreviewReferenceAt(referenceOrigin.Value.X + moved.X,
                                         referenceOrigin.Value.Y + moved.Y);
        }

        private void OnReferenceDragCompleted(object? sender, EventArgs e)
        {
            if (referenceOrigin is (var startX, var startY))
            {
                viewModel.CommitReferenceDrag(startX, startY);
            }
            referenceOrigin = null;
        }

        private void OnResetLegTableClicked(object sender, RoutedEventArgs e)
        {
            viewModel.ResetLegTable();
        }

        private void OnResetTitleBlockClicked(object sender, RoutedEventArgs e)
        {
            viewModel.ResetTitleBlock();
        }

        private void OnUndoTitleBlockClicked(object sender, RoutedEventArgs e)
        {
            viewModel.UndoTitleBlock();
        }

        private void OnRedoTitleBlockClicked(object sender, RoutedEventArgs e)
        {
            viewModel.RedoTitleBlock();
        }

        private void OnControlMapDragged(object? sender, Vector moved)
        {
            controlMapOrigin ??= (viewModel.ControlMapX, viewModel.ControlMapY);
            viewModel.MoveControlMapTo(controlMapOrigin.Value.X + moved.X,
                                       controlMapOrigin.Value.Y + moved.Y);
        }

        private void OnParcelDragged(object? sender, Vector moved)
        {
            // The parcel's start is its offset, and previews are offset plus the cumulative drag
            // vector.
            dragOrigin ??= (viewModel.OffsetX, viewModel.OffsetY);
            viewModel.PreviewParcelAt(dragOrigin.Value.X + moved.X, dragOrigin.Value.Y + moved.Y);
        }

        private void OnParcelDragCompleted(object? sender, EventArgs e)
        {
            // Committing from the start position lets the move be taken as one step from where it
            // began to where it ended.
            if (dragOrigin is (var startX, var startY))
            {
                viewModel.CommitDrag(startX, startY);
            }
            dragOrigin = null;
        }

        private void OnAlignClicked(object sender, RoutedEventArgs e)
        {
            // Tags L, C and R choose the horizontal alignment and T, M and B the vertical; any
            // other tag, or none, does nothing.
            switch ((sender as FrameworkElement)?.Tag as string)
            {
                case "L": viewModel.AlignParcelHorizontally(PlanLayoutEngine.Horizontal.Left); break;
                case "C": viewModel.AlignParcelHorizontally(PlanLayoutEngine.Horizontal.Centre); break;
                case "R": viewModel.AlignParcelHorizontally(PlanLayoutEngine.Horizontal.Right); break;
                case "T": viewModel.AlignParcelVertically(PlanLayoutEngine.Vertical.Top); break;
                case "M": viewModel.AlignParcelVertically(PlanLayoutEngine.Vertical.Centre); break;
                case "B": viewModel.AlignParcelVertically(PlanLayoutEngine.Vertical.Bottom); break;
            }
        }

        private void OnCentreParcelClicked(object sender, RoutedEventArgs e)
        {
            viewModel.CentreParcel();
        }

        private void OnResetParcelClicked(object sender, RoutedEventArgs e)
        {
            viewModel.ResetParcelPosition();
        }

        private void OnUndoMoveClicked(object sender, RoutedEventArgs e)
        {
            viewModel.UndoPosition();
        }

        private void OnRedoMoveClicked(object sender, RoutedEventArgs e)
        {
            viewModel.RedoPosition();
        }

        private void OnTypographyClicked(object sender, RoutedEventArgs e)
        {
            // The dialog is opened with the current fonts and role styles.
            var window = new TypographyWindow(viewModel.Fonts, viewModel.RoleStyles) { Owner = this };
            // Both results are applied only when the dialog is accepted, fonts before role styles.
            if (window.ShowDialog() == true)
            {
                viewModel.SetFonts(window.Result);
                viewModel.SetRoleStyles(window.Styles);
            }
        }

        /// <summary>
        /// Built from the product name and the assembly version cut to three parts; "0.1" is used
        /// when the assembly carries no version.
        /// </summary>
        private static string ApplicationVersion =>
            "BRIDADEX " + (typeof(NormalSurveyPlanWindow).Assembly.GetName().Version?.ToString(3) ?? "0.1");

        /// <summary>
        /// Prepares for a road to be placed by the next click on the page.
        /// </summary>
        private void OnAddRoadChecked(object sender, RoutedEventArgs e)
        {
            // Other edit modes are cleared before the prompt is shown.
            viewModel.EditMode = PlanEditMode.None;
            AddRoadNote.Text = "Click near the parcel edge the road runs along.";
            AddRoadNote.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Places a road along the edge nearest the click, in general terms.
        /// </summary>
        private void OnPagePicked(object? sender, PagePoint page)
        {
            // When EdgeNear finds no edge, only the note changes: the toggle stays checked and
            // nothing is built.
            if (viewModel.EdgeNear(page, 4) is not { } edge)
            {
                AddRoadNote.Text =
                    "That is not on a parcel edge. Click closer to the edge the road runs along.";
                return;
            }

            // The toggle and note are reset before the dialog opens, so cancelling the dialog
            // still ends road placement and adds nothing.
            var feature = viewModel.BuildRoadAlongEdge(edge, 10, RoadStatus.Proposed, string.Empty, 15);
            AddRoadToggle.IsChecked = false;
            AddRoadNote.Visibility = Visibility.Collapsed;

            // The built road only seeds the dialog; a feature is added only when the dialog is
            // accepted and returns a result.
            var window = new PlanFeatureWindow(feature, viewModel.Street, viewModel.ParcelCoordinates) { Owner = this };
            if (window.ShowDialog() == true && window.Result is { } result)
            {
                viewModel.AddFeature(result);
            }
        }

        private void OnAddFeatureClicked(object sender, RoutedEventArgs e)
        {
            // Passing null opens the dialog with no feature to start from.
            var window = new PlanFeatureWindow(null, viewModel.Street, viewModel.ParcelCoordinates) { Owner = this };
            if (window.ShowDialog() == true && window.Result is { } feature)
            {
                viewModel.AddFeature(feature);
            }
        }

        private void OnEditFeatureClicked(object sender, RoutedEventArgs e)
        {
            // With nothing selected, or a selection that is not a PlanFeature, nothing happens.
            if (FeatureList.SelectedItem is not PlanFeature existing)
            {
                return;
            }
            var window = new PlanFeatureWindow(existing, viewModel.Street, viewModel.ParcelCoordinates) { Owner = this };
            if (window.ShowDialog() == true && window.Result is { } feature)
            {
                // The accepted result replaces the original instance that was selected.
                viewModel.ReplaceFeature(existing, feature);
            }
        }

        private void OnRemoveFeatureClicked(object sender, RoutedEventArgs e)
        {
            if (FeatureList.SelectedItem is PlanFeature feature)
            {
                viewModel.RemoveFeature(feature);
            }
        }

        private void OnPreviousSheetClicked(object sender, RoutedEventArgs e)
        {
            viewModel.PreviousSheet();
        }

        private void OnNextSheetClicked(object sender, RoutedEventArgs e)
        {
            viewModel.NextSheet();
        }

        private void OnTemplatesClicked(object sender, RoutedEventArgs e)
        {
            // Without a template library the button does nothing.
            if (SurveyPlanViewModel.TemplateLibrary is not { } library)
            {
                return;
            }
            new TemplateManagerWindow(library) { Owner = this }.ShowDialog();
            // The list is re-read after the dialog closes, whether or not anything in the library
            // changed.
            viewModel.RefreshSheetTemplates();
            // The re-read list holds new instances, so the box is pointed at the reselected one.
            SheetTemplateBox.SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                viewModel.SelectedSheetTemplate);
        }

        /// <summary>
        /// A template picked in the box becomes the plan's; the box losing its selection while its
        /// list is re-read leaves the plan's template alone.
        /// </summary>
        private void OnSheetTemplateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SheetTemplateBox.SelectedItem is SheetTemplateChoice choice)
            {
                viewModel.SelectedSheetTemplate = choice;
            }
        }

        /// <summary>
        /// Shows the template fit problem, if there is one, and reports whether export or
        /// printing has to stop.
        /// </summary>
        private bool RefuseWhenTemplateDoesNotFit()
        {
            // An empty problem text means the template fits, and no message is shown.
            if (viewModel.TemplateFitProblem.Length == 0)
            {
                return false;
            }
            MessageBox.Show(this, viewModel.TemplateFitProblem,
                            "Template", MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        private void OnExportClicked(object sender, RoutedEventArgs e)
        {
            // The document check runs first and short-circuits, so no template warning appears
            // when there is nothing to export.
            if (viewModel.Document is not { } document || RefuseWhenTemplateDoesNotFit())
            {
                return;
            }
            // The export view model is given the document, its metadata and the suggested path.
            new ExportWindow(new ExportViewModel(document, MetadataFor(document), SuggestedPath())) { Owner = this }.ShowDialog();
        }

        private void OnPrintClicked(object sender, RoutedEventArgs e)
        {
            // Same two checks as export, in the same order.
            if (viewModel.Document is { } document && !RefuseWhenTemplateDoesNotFit())
            {
                new PrintWindow(document) { Owner = this }.ShowDialog();
            }
        }

        /// <summary>
        /// The title falls back to the location when the plan number is blank or whitespace. The
        /// scale uses ToString with no format or culture given.
        /// </summary>
        private ExportMetadata MetadataFor(PlanDocument document) => new()
        {
            Title = string.IsNullOrWhiteSpace(viewModel.PlanNumber)
                ? viewModel.Location : viewModel.PlanNumber,
            Surveyor = viewModel.Surveyor,
            CoordinateSystem = viewModel.CoordinateSystem,
            Scale = document.Layout.Scale.Scale.ToString(),
            Template = document.Layout.Template.Name,
            ApplicationVersion = ApplicationVersion,
        };

        private string SuggestedPath()
        {
            // With "Name exports after the project" set (Settings), the project's name comes first;
            // then the plan number, then the location. Null lets the store fall back to
            // "survey-plan" when all are blank.
            bool byProject = DalveDex.Infrastructure.UserSettings.Load(DalveDex.Infrastructure.AppPaths.CreateDefault().Settings).DefaultExportToProjectName;
            // Example: with the setting on but a blank project name, a plan number is used next;
            // with that blank too, the location; with all blank, null is passed.
            string name = DalveDex.Data.Project.ProjectStore.GetDefaultExportFileName(
                byProject && !string.IsNullOrWhiteSpace(viewModel.ProjectName) ? viewModel.ProjectName
                : !string.IsNullOrWhiteSpace(viewModel.PlanNumber) ? viewModel.PlanNumber
                    : !string.IsNullOrWhiteSpace(viewModel.Location) ? viewModel.Location : null,
                ".pdf", "survey-plan");
            // The file name is placed in the user's Documents folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name);
        }
    }
}
