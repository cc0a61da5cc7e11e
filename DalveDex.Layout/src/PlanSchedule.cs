namespace DalveDex.Layout;

/// <summary>
/// One schedule's worth of tabular content, shaped for the sheet composer.
/// </summary>
public sealed record PlanSchedule(
    PlanScheduleKind Kind,
    string Caption,
    IReadOnlyList<string> Headings,
    IReadOnlyList<string[]> Rows,
    IReadOnlyList<double> ColumnFractions);
