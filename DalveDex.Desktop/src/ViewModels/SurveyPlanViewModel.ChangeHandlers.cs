/*
 * Reacts to property changes on the survey plan view model by choosing how much of the plan to
 * rebuild: the title block only, the layout only when it is active, or everything. Some handlers
 * first raise change notices for derived properties such as IsCustomPaper or CoordinateTiePreset,
 * so that bound views refresh along with the rebuild. For a null paper name, scale, font, inset
 * scale or reference point, the handler sets the property again to a default, and that re-entered
 * call does the rebuild. The nested LayoutEditCommand pairs two layout states so that a layout
 * edit can be undone and redone.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Core.Commands;
using DalveDex.Layout;
using DalveDex.Licensing;

namespace DalveDex.Desktop.ViewModels;

public sealed partial class SurveyPlanViewModel : ObservableObject
{
    partial void OnOwnerChanged(string? value) => RebuildTitleBlock();

    partial void OnStreetChanged(string? value) => RebuildTitleBlock();

    partial void OnSurveyFirmChanged(string? value) => RebuildTitleBlock();

    partial void OnCustomWidthChanged(string? value) => RebuildLayoutIfActive();

    partial void OnCustomHeightChanged(string? value) => RebuildLayoutIfActive();

    partial void OnShowPointLabelsChanged(bool value) => RebuildAll();

    partial void OnShowDimensionsChanged(bool value) => RebuildAll();

    partial void OnShowAreaChanged(bool value) => RebuildAll();

    partial void OnShowNorthArrowChanged(bool value) => RebuildAll();

    partial void OnShowCoordinateTieChanged(bool value) => RebuildAll();

    partial void OnShowFeaturesChanged(bool value) => RebuildAll();

    partial void OnAppearanceChanged(PlanAppearance value)
    {
        // IsBlueAppearance is derived from Appearance, so bound views are told it changed before
        // the plan is redrawn.
        OnPropertyChanged(nameof(IsBlueAppearance));
        RebuildAll();
    }

    partial void OnNorthArrowStyleChanged(string? value) => RebuildLayoutIfActive();

    partial void OnSelectedTemplateChanged(SurveyPlanTemplate value)
    {
        // While a template is being applied, a nested template change returns here at once, so
        // defaults are never applied twice.
        if (suspendRebuild)
        {
            return;
        }

        // Paper and orientation are copied from the template before its other defaults. The flag
        // is cleared before the three explicit rebuilds, so the survey, layout and title block
        // each rebuild once, after every template value is in place.
        suspendRebuild = true;
        SelectedPaperName = value.PaperSizeName;
        SelectedOrientation = value.Orientation;
        ApplyTemplateDefaults(value);
        suspendRebuild = false;
        RebuildSurvey();
        RebuildLayout();
        RebuildTitleBlock();
    }

    partial void OnSelectedPaperNameChanged(string? value)
    {
        if (value == null)
        {
            // Setting "A4" re-enters this handler with a non-null value, and that call notifies
            // IsCustomPaper and rebuilds, so this pass stops here.
            SelectedPaperName = "A4";
            return;
        }

        OnPropertyChanged(nameof(IsCustomPaper));
        RebuildLayoutIfActive();
    }

    partial void OnSelectedOrientationChanged(PageOrientation value) => RebuildLayoutIfActive();

    partial void OnSelectedScaleChanged(string? value)
    {
        if (value == null)
        {
            // The "Automatic" assignment re-enters this handler, and the rebuild happens in that
            // nested call.
            SelectedScale = "Automatic";
            return;
        }

        RebuildLayoutIfActive();
    }

    partial void OnCoordinateSystemChanged(string? value)
    {
        // OriginText depends on the coordinate system, so it is refreshed along with the title
        // block.
        OnPropertyChanged(nameof(OriginText));
        RebuildTitleBlock();
    }

    partial void OnClientChanged(string? value) => RebuildTitleBlock();

    partial void OnLocationChanged(string? value) => RebuildTitleBlock();

    partial void OnTownChanged(string? value) => RebuildTitleBlock();

    partial void OnLocalGovernmentChanged(string? value)
    {
        RebuildTitleBlock();
        // The local government also feeds the area-related properties, so those are notified after
        // the title block.
        NotifyAreasChanged();
    }

    partial void OnStateChanged(string? value)
    {
        RebuildTitleBlock();
        // A state change updates the title block and then hands off to the area-specific state
        // handling.
        OnStateChangedAreas();
    }

    partial void OnSurveyorChanged(string? value) => RebuildTitleBlock();

    partial void OnPlanNumberChanged(string? value) => RebuildTitleBlock();

    /// <summary>
    /// The sheet index only affects the SheetPosition text, so no rebuild is done.
    /// </summary>
    partial void OnSheetIndexChanged(int value) => OnPropertyChanged(nameof(SheetPosition));

    partial void OnOffsetXChanged(double value) => RebuildLayoutIfActive();

    partial void OnOffsetYChanged(double value) => RebuildLayoutIfActive();

    partial void OnSelectedReferencePointChanged(string? value)
    {
        if (value == null)
        {
            // Null falls back to the first point ID, or to an empty string when there are no
            // points. The re-entered call with that value does the rebuild.
            SelectedReferencePoint = PointIds.FirstOrDefault() ?? string.Empty;
            return;
        }

        RebuildAll();
    }

    partial void OnAutomaticTextHeightChanged(bool value)
    {
        OnPropertyChanged(nameof(IsCustomTextHeight));
        RebuildAll();
    }

    partial void OnCustomTextHeightChanged(string? value)
    {
        // The custom height matters only when automatic text height is off, so an edit made while
        // it is on causes no rebuild.
        if (!AutomaticTextHeight)
        {
            RebuildAll();
        }
    }

    partial void OnAlignNorthArrowChanged(bool value)
    {
        // CoordinateTiePreset depends on the north-arrow alignment, the leader gap and the tie
        // style, so each of those three handlers notifies it.
        OnPropertyChanged(nameof(CoordinateTiePreset));
        RebuildAll();
    }

    partial void OnMasterFontChanged(string? value)
    {
        if (value == null)
        {
            // A null font becomes an empty string, and the re-entered call rebuilds.
            MasterFont = string.Empty;
            return;
        }

        RebuildAll();
    }

    partial void OnUseMasterFontChanged(bool value) => RebuildAll();

    partial void OnMasterBoldChanged(bool value) => RebuildAll();

    partial void OnMasterItalicChanged(bool value) => RebuildAll();

    partial void OnTextCaseChanged(PlanTextCase value) => RebuildAll();

    partial void OnOuterBorderChanged(string? value) => RebuildAll();

    partial void OnInnerBorderChanged(string? value) => RebuildAll();

    partial void OnAutoQleaderCrowdedLabelsChanged(bool value) => RebuildAll();

    /// <summary>
    /// An explicit mode choice drops any preserved mode; Control falls
    /// back to Normal when the licence doesn't allow it.
    /// </summary>
    partial void OnPlanModeChanged(SurveyPlanMode value)
    {
        preservedPlanMode = null;
        // The Control mode needs the licence. Setting PlanMode here re-enters this
        // handler with Normal, and that call does the notify and rebuild, so this pass returns
        // without rebuilding.
        if (value == SurveyPlanMode.Control && !LicenseGate.Allows(LicensedFeature.ControlSurvey))
        {
            PlanMode = SurveyPlanMode.Normal;
            return;
        }

        // IsControlPlan is notified only once the mode has passed the licence check.
        OnPropertyChanged(nameof(IsControlPlan));
        RebuildAll();
    }

    partial void OnInsetPositionChanged(ControlInsetPosition value)
    {
        // IsCustomInsetPosition follows InsetPosition, so it is refreshed before the rebuild.
        OnPropertyChanged(nameof(IsCustomInsetPosition));
        RebuildAll();
    }

    partial void OnInsetSizeChanged(ControlInsetSize value)
    {
        // IsCustomInsetSize follows InsetSize, so it is refreshed before the rebuild.
        OnPropertyChanged(nameof(IsCustomInsetSize));
        RebuildAll();
    }

    partial void OnInsetWidthChanged(string? value) => RebuildAll();

    partial void OnInsetHeightChanged(string? value) => RebuildAll();

    partial void OnInsetXChanged(string? value) => RebuildAll();

    partial void OnInsetYChanged(string? value) => RebuildAll();

    partial void OnInsetScaleChanged(string? value)
    {
        if (value == null)
        {
            // A null inset scale resets to "Automatic", and the re-entered call rebuilds.
            InsetScale = "Automatic";
            return;
        }

        RebuildAll();
    }

    partial void OnKeyPlanFrameShapeChanged(KeyPlanFrameShape value) => RebuildAll();

    partial void OnControlMapXChanged(double value)
    {
        // ControlMapPositionText is built from both X and Y, so each coordinate handler notifies
        // it.
        OnPropertyChanged(nameof(ControlMapPositionText));
        RebuildAll();
    }

    partial void OnControlMapYChanged(double value)
    {
        OnPropertyChanged(nameof(ControlMapPositionText));
        RebuildAll();
    }

    /// <summary>
    /// Skips the rebuild when the committed value is already the applied one.
    /// </summary>
    partial void OnReferenceControlChanged(string? value)
    {
        if (value == null)
        {
            // Writing the backing field directly raises no further change notice and does not
            // re-enter this handler. The null case is then treated as empty below.
            referenceControl = string.Empty;
        }

        var applied = value ?? string.Empty;
        // For example, if "" is already applied, committing null or "" returns here with no
        // rebuild, while committing "CP1" stores it and rebuilds.
        if (string.Equals(applied, appliedReferenceControl, StringComparison.Ordinal))
        {
            return;
        }

        appliedReferenceControl = applied;
        RebuildAll();
    }

    partial void OnCoordinateLeaderGapChanged(string? value)
    {
        OnPropertyChanged(nameof(CoordinateTiePreset));
        RebuildAll();
    }

    partial void OnCoordinateTieStyleChanged(CoordinateTieStyle value)
    {
        OnPropertyChanged(nameof(CoordinateTiePreset));
        RebuildAll();
    }

    partial void OnSelectedSheetTemplateChanged(SheetTemplateChoice value)
    {
        var template = value.Template;
        // A sheet template choice may carry no template. When there is one, only its orientation
        // is copied, and that assignment may run the orientation handler before the full rebuild.
        if (template is not null)
        {
            SelectedOrientation = template.Orientation;
        }

        RebuildAll();
    }

    partial void OnRegistrationChanged(string? value) => RebuildAll();

    partial void OnProjectNameChanged(string? value) => RebuildAll();

    partial void OnPurposeChanged(string? value) => RebuildAll();

    partial void OnDrawnByChanged(string? value) => RebuildAll();

    partial void OnSurveyedByChanged(string? value) => RebuildAll();

    partial void OnFirmRegistrationChanged(string? value) => RebuildAll();

    partial void OnProjectNumberChanged(string? value) => RebuildAll();

    /// <summary>
    /// One undoable layout edit: a before→after pair of layout states, restored
    /// on execute (after) or undo (before).
    /// </summary>
    private sealed class LayoutEditCommand : IUndoableCommand
    {
        /// <summary>
        /// The view model whose RestoreLayout applies one of the two stored states.
        /// </summary>
        private readonly SurveyPlanViewModel viewModel;

        private readonly string description;
        private readonly PlanLayoutState before;
        private readonly PlanLayoutState after;

        public LayoutEditCommand(SurveyPlanViewModel plan, string action, PlanLayoutState previous, PlanLayoutState next)
        {
            viewModel = plan;
            description = action;
            before = previous;
            after = next;
        }

        public string Description => description;

        /// <summary>
        /// Execute applies the after state, so a redo gives the same result as the original edit.
        /// </summary>
        public void Execute() => viewModel.RestoreLayout(after);

        /// <summary>
        /// Undo restores the state captured before the edit.
        /// </summary>
        public void Undo() => viewModel.RestoreLayout(before);
    }
}
