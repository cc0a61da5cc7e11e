namespace DalveDex.Layout;

/// <summary>The kind of a plan schedule table.</summary>
public enum PlanScheduleKind { Coordinates, Bearings, Control }

/// How the page's survey plan is presented: a normal plan or a control diagram. A checked-out
/// sheet keeps its control and key plan only on the key-plan sheet composition.
public enum SurveyPlanMode { Normal, Control, CheckedOut }

/// <summary>The kind of a sheet in a plan set.</summary>
public enum PlanSheetKind { Plan, ScheduleContinuation }
