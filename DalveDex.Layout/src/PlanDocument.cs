using DalveDex.Core;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Layout;

/// <summary>
/// One survey plan, paginated: the plan sheet plus any continuation sheets that exist <i>only</i>
/// to give an over-long schedule more room. Derived deterministically from a
/// <see cref="PlanLayout"/> and the survey facts.
/// </summary>
/// <remarks>
/// Sheet 1 is always the plan sheet (<see cref="Layout"/> is its geometry); sheets 2..N are
/// continuation sheets, built for each over-long schedule in schedule order on one shared
/// continuation layout. A schedule whose rows all fit on the plan sheet adds no continuation
/// sheet.
/// </remarks>
public sealed record PlanDocument
{
    /// <summary>The plan sheet first, then any continuation sheets in schedule order.</summary>
    public required IReadOnlyList<PlanSheet> Sheets { get; init; }

    /// <summary>
    /// One schedule per <see cref="PlanScheduleKind"/> the template enables. May be empty when
    /// schedule display is off; the control schedule is omitted when the survey has no control.
    /// </summary>
    public required IReadOnlyList<PlanSchedule> Schedules { get; init; }

    /// <summary>The survey facts this document was built from.</summary>
    public required PlanSurveyContent Survey { get; init; }

    /// <summary>Signature, certification, and statement fields this document was built with.</summary>
    public required TitleBlockContent TitleBlock { get; init; }

    /// <summary>
    /// Control-monument content the document was built with; <see cref="PlanControlContent.Empty"/>
    /// when none was supplied.
    /// </summary>
    public required PlanControlContent Control { get; init; }

    /// <summary>
    /// The full project key-plan sheet content kept on the finished document; <i>null</i> when no
    /// key plan was supplied or it was dropped for a checked-out layout.
    /// </summary>
    public KeyPlanContent? KeyPlan { get; init; }

    /// <summary>Gets the plan-sheet layout (sheet 1's own).</summary>
    public PlanLayout Layout => Sheets[0].Layout;

    /// <summary>Gets the real total sheet count (plan + continuations) every sheet in <see cref="Sheets"/> carries.</summary>
    public int SheetCount => Sheets.Count;

    /// <summary>
    /// Paginates an already-composed plan-sheet <paramref name="layout"/>: builds one schedule
    /// per enabled kind, asks <see cref="RegionFor"/> for a table's own bounds and
    /// <see cref="PlanTableMetrics.RowCapacity"/> for its row capacity, and — when a schedule has
    /// more rows than its table can show — builds a continuation layout
    /// (<see cref="PlanLayoutEngine.BuildContinuation"/>) on which the remaining rows of each
    /// over-long schedule are placed, chained in <see cref="Schedules"/> order. When all
    /// schedules fit, <see cref="Sheets"/> is the plan sheet alone.
    /// </summary>
    public static PlanDocument Build(PlanLayout layout, PlanSurveyContent survey,
        TitleBlockContent titleBlock, PlanControlContent? control = null)
        => Build(layout, survey, titleBlock, control, keyPlan: null);

    /// <summary>
    /// Paginates a plan-sheet <paramref name="layout"/>, same as the shorter overload, and
    /// additionally records <paramref name="keyPlan"/> on <see cref="KeyPlan"/>. For a
    /// checked-out layout that is not the <see cref="PlanComposition.KeyPlanSheet"/> composition,
    /// control and key plan are dropped.
    /// </summary>
    public static PlanDocument Build(PlanLayout layout, PlanSurveyContent survey,
        TitleBlockContent titleBlock, PlanControlContent? control, KeyPlanContent? keyPlan)
    {
        // Dropping control here means no control schedule is built and Control ends up as
        // PlanControlContent.Empty.
        if (layout.Drafting is { PlanMode: SurveyPlanMode.CheckedOut }
            && layout.Template.Composition != PlanComposition.KeyPlanSheet)
        {
            // Only the full key-plan sheet composition uses control and key plan in checked-out mode.
            control = null;
            keyPlan = null;
        }

        var plan = BuildCore(layout, survey, titleBlock, control);
        // The key plan is attached after paging, so it never affects sheet count or schedules.
        return keyPlan is null ? plan : plan with { KeyPlan = keyPlan };
    }

    private static PlanDocument BuildCore(PlanLayout layout, PlanSurveyContent survey,
        TitleBlockContent titleBlock, PlanControlContent? control)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);
        ArgumentNullException.ThrowIfNull(titleBlock);

        // A null control is normalised to Empty so BuildSchedules and the Control property never
        // see null.
        var resolvedControl = control ?? PlanControlContent.Empty;

        // Materialised once so schedule order, which also fixes continuation sheet order, stays
        // the same for paging and for Schedules.
        var schedules = BuildSchedules(layout, survey, resolvedControl).ToList();

        // Each schedule reads its own table's bounds and capacity on the plan sheet; rows beyond
        // that go onto continuation sheets sized by the continuation layout's table capacity.
        var rowHeight = layout.Template.TableRowHeightMillimetres;
        // Sheet 1 is always the plan sheet, carrying no schedule slice, so Layout and Sheets[0]
        // stay valid even with no schedules.
        var sheets = new List<PlanSheet> { new(layout, PlanSheetKind.Plan, 1, 1, Schedule: null, FirstRow: 0, RowCount: 0) };

        PlanLayout? continuationLayout = null;
        var continuationCapacity = 0;

        foreach (var schedule in schedules)
        {
            var capacity = PlanTableMetrics.RowCapacity(RegionFor(layout, schedule.Kind), rowHeight);
            // A schedule whose rows all fit on the plan sheet adds no continuation sheet.
            var onPlan = Math.Min(capacity, schedule.Rows.Count);
            if (onPlan >= schedule.Rows.Count)
            {
                continue;
            }

            // The continuation layout is built only when the first schedule overflows and is then
            // shared by all continuation sheets.
            continuationLayout ??= PlanLayoutEngine.BuildContinuation(layout);
            if (continuationCapacity == 0)
            {
                // Continuation capacity is read once from the continuation layout's coordinate
                // table and reused for every over-long schedule, whatever its kind; the floor of 1
                // keeps the paging loop below advancing even when that table holds no rows.
                continuationCapacity =
                    Math.Max(1, PlanTableMetrics.RowCapacity(continuationLayout.CoordinateTable, rowHeight));
            }

            // Each continuation sheet takes the next slice of rows; e.g. 50 rows, 12 on the plan
            // and capacity 15 give sheets at offsets 12, 27 and 42 holding 15, 15 and 8 rows.
            for (var offset = onPlan; offset < schedule.Rows.Count; offset += continuationCapacity)
            {
                // SheetCount is provisional here; the true total is not known until every schedule
                // has been paged.
                sheets.Add(new PlanSheet(continuationLayout, PlanSheetKind.ScheduleContinuation,
                    sheets.Count + 1, SheetCount: 1, schedule, offset,
                    Math.Min(continuationCapacity, schedule.Rows.Count - offset)));
            }
        }

        var total = sheets.Count;
        return new PlanDocument
        {
            Sheets = [.. sheets.Select(s => s with { SheetCount = total })],
            Schedules = schedules,
            Survey = survey,
            TitleBlock = titleBlock,
            Control = resolvedControl,
        };
    }

    /// <summary>
    /// The table bounds inside <paramref name="layout"/> that carry <paramref name="kind"/>,
    /// read off the composition's own named rects rather than recomputed.
    /// </summary>
    public static PageRect RegionFor(PlanLayout layout, PlanScheduleKind kind)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // An unknown kind maps to PageRect.Empty, which gives zero row capacity on the plan sheet.
        return kind switch
        {
            PlanScheduleKind.Coordinates => layout.CoordinateTable,
            PlanScheduleKind.Bearings => layout.BearingTable,
            PlanScheduleKind.Control => layout.ControlSchedule,
            _ => PageRect.Empty,
        };
    }

    private static IEnumerable<PlanSchedule> BuildSchedules(PlanLayout layout, PlanSurveyContent survey,
        PlanControlContent control)
    {
        var template = layout.Template;

        if (template.ShowCoordinateTable)
        {
            yield return new PlanSchedule(PlanScheduleKind.Coordinates, "COORDINATE SCHEDULE",
                ["POINT", "EASTING", "NORTHING"],
                [.. survey.Coordinates.Select(c => new[] { c.PointId, c.Easting, c.Northing })],
                [0.26, 0.37, 0.37]);
        }

        if (template.ShowBearingDistanceTable)
        {
            yield return new PlanSchedule(PlanScheduleKind.Bearings, "BEARING AND DISTANCE",
                ["FROM", "TO", "BEARING", "DISTANCE"],
                [.. survey.Legs.Select(l => new[] { l.From, l.To, l.Bearing, l.Distance })],
                [0.13, 0.13, 0.42, 0.32]);
        }

        // The control schedule needs both the template flag and actual control, so a survey
        // without control yields no empty control table.
        if (template.ShowControlSchedule && control.HasControl)
        {
            yield return new PlanSchedule(PlanScheduleKind.Control, "CONTROL SCHEDULE",
                ["ID", "EASTING", "NORTHING", "ELEV"],
                [.. control.Schedule.Select(c => new[] { c.Id, c.Easting, c.Northing, c.Elevation })],
                [0.16, 0.32, 0.32, 0.20]);
        }
    }
}

/// <summary>
/// The shared geometry of a drawn schedule table — where its first data row's top sits below
/// its caption band, and how many data rows fit between that and the table bounds' bottom.
/// Layout composition (<see cref="PlanDocument.RegionFor"/>) and <see cref="PlanLayoutEngine"/>
/// both use this one definition so the two never disagree about capacity.
/// </summary>
public static class PlanTableMetrics
{
    /// <summary>Height of the caption band above a table's first row, as a multiple of the row height.</summary>
    public static double CaptionHeight(double rowHeight) => rowHeight * 1.2;

    /// <summary>Top edge of a schedule table's first data row, below its caption band.</summary>
    public static double FirstRowTop(PageRect bounds, double rowHeight)
        => bounds.Y + CaptionHeight(rowHeight) + rowHeight;

    /// <summary>
    /// How many data rows a table with these <paramref name="bounds"/> can show before its
    /// bottom edge. A row's bottom edge landing exactly on the bounds' bottom still fits.
    /// </summary>
    public static int RowCapacity(PageRect bounds, double rowHeight)
    {
        // An unusable rect or a non-positive row height gives zero capacity, so every row of that
        // schedule goes to continuation sheets.
        if (!bounds.IsUsable || rowHeight <= 0)
        {
            return 0;
        }

        // Space below the caption band and one more row height; e.g. bounds Y 10, height 100,
        // rowHeight 5 give first row top 10 + 6 + 5 = 21, so 89 mm remain and 17 rows fit.
        var available = bounds.Bottom - FirstRowTop(bounds, rowHeight);
        // The 1e-9 nudge keeps a row whose bottom lands exactly on the bounds' bottom from being
        // lost to floating-point error; e.g. with rowHeight 5 and 5 rows' worth of space left,
        // 24.999999/5 still counts 5 rows.
        return Math.Max(0, (int)Math.Floor((available / rowHeight) + 1e-9));
    }
}

/// <summary>Text style for a block: optional bold and italic flags.</summary>
public sealed record PlanTextStyle(bool? Bold, bool? Italic)
{
    /// <summary>True for a bold block.</summary>
    public bool? Bold { get; init; } = Bold;

    /// <summary>True for an italic block.</summary>
    public bool? Italic { get; init; } = Italic;
}
