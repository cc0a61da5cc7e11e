namespace DalveDex.Layout;

public static partial class PlanAnnotationLayout
{
    /// <summary>
    /// The north arrow's box as drawn: the layout's own, or — when the drafting aligns the arrow
    /// with the reference point and the template sets it at top centre — the same box moved across
    /// to stand over the reference point, kept inside the frame. Empty when the plan has no arrow.
    /// </summary>
    public static PageRect NorthArrow(PlanLayout layout, PlanSurveyContent survey)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);

        var arrow = layout.NorthArrow;
        if (!arrow.IsUsable || survey.Points.Count == 0
            || layout.Drafting is not { AlignNorthArrowWithReference: true } drafting
            || layout.Template.NorthArrow != NorthArrowPlacement.TopCentre)
            return arrow;

        int referenceIndex = Math.Clamp(drafting.ReferencePointIndex, 0, survey.Points.Count - 1);
        var reference = layout.Projection.ToPage(survey.Points[referenceIndex].Position);
        return ControlInsetLayout.Offset(arrow,
            layout.FrameInner.IsUsable ? layout.FrameInner : layout.Page,
            reference.X - arrow.Centre.X, 0);
    }
}
