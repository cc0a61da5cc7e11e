namespace DalveDex.Data.Project;

/// <summary>
/// One imported survey — a session or a parcel working set — held inside a
/// composite project alongside the others, with its own points and its own
/// coordinate system record.
/// </summary>
/// <param name="Name">
/// What the file was called, used to tell surveys apart when the person is
/// deciding which one a point belongs to.
/// </param>
/// <param name="CoordinateSystem">The <c>.prj</c> well-known text for this survey.</param>
/// <param name="Points">The imported points, projected to metres.</param>
public sealed record CompositeParcelRecord(
    string                            Name,
    string                            CoordinateSystem,
    IReadOnlyList<CompositePointRecord> Points);
