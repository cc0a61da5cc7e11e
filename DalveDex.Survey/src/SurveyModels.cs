/*
 * Declares plain enumerations for survey point kinds, plotting results, control order and issues,
 * traverse direction, route legs, leg designation and route state; they hold no behaviour of their
 * own.
 */
using DalveDex.Geometry;

namespace DalveDex.Survey
{
    public enum SurveyPointKind
    {
        Boundary,
        Control,
        Detail
    }

    public enum PlotOutcome
    {
        Continue,
        Rejected,
        Finished,
        Cancelled
    }
}

namespace DalveDex.Survey.Control
{
    public enum ControlOrder { First, Second, Third, Tertiary }
    public enum ControlIssue { None, Conflict, Suspicious }

    public enum TraverseDirection
    {
        /// <summary>
        /// Undetermined is the first member, so it is the value an unassigned TraverseDirection
        /// defaults to.
        /// </summary>
        Undetermined,
        Clockwise,
        Anticlockwise
    }

    public enum RouteLeg
    {
        Inbound,
        Outbound
    }

    public enum LegDesignation
    {
        Calculated,
        Observed
    }

    public enum RouteState
    {
        /// <summary>
        /// None is the first member, so a RouteState defaults to it until set.
        /// </summary>
        None,
        Generated,
        ManuallyEdited
    }
}
