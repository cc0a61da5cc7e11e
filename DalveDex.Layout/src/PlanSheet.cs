namespace DalveDex.Layout;

/// <summary>One sheet of the set.</summary>
public sealed record PlanSheet(
    PlanLayout Layout,
    PlanSheetKind Kind,
    int Number,
    int SheetCount,
    PlanSchedule? Schedule = null,
    int FirstRow = 0,
    int RowCount = 0)
{
    /// <summary>The schedule rows this sheet shows, taken as a slice of the whole.</summary>
    public IReadOnlyList<string[]> Rows => Schedule is null
        ? Array.Empty<string[]>()
        : [.. Schedule.Rows.Skip(FirstRow).Take(RowCount)];
}
