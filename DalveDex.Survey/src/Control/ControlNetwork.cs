using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// The control network belonging to a project.
/// </summary>
/// <remarks>
/// <para>
/// Control stations exist to support the adjustment. They are kept apart from the surveyed
/// points for the same reason provisional points are: a special survey point records
/// <c>IncludeInTraverse = false</c> precisely because it must not take part in the sequential
/// traverse, and a point that merely supports a connection has no place in such a list at all.
/// </para>
/// <para>
/// The network is owned by the project and carried through open and save exactly like the
/// comment list. An empty network serialises to an empty list, so a project without control
/// gains no unexpected JSON.
/// </para>
/// <para>
/// Removing a point from a project already removes any link or tie that referred to it, so
/// this class does the same to itself. A link or tie left pointing at nothing would be worse
/// than absent: the control report and the later adjustment would both have to treat it as a
/// special case.
/// </para>
/// </remarks>
public sealed class ControlNetwork
{
    /// <summary>
    /// Stations are looked up by identifier with case ignored, so "CP1" and "cp1" name the same
    /// station throughout this class.
    /// </summary>
    private readonly List<ControlPoint> points = [];
    /// <summary>
    /// A link always names two distinct stations that existed when it was added; at most one link
    /// joins any given pair.
    /// </summary>
    private readonly List<ControlLink> links = [];
    /// <summary>
    /// A tie names its station by identifier only, and the survey point it names is never checked
    /// here, so it may be absent when geometry is drawn.
    /// </summary>
    private readonly List<ControlTie> ties = [];

    /// <summary>
    /// The control stations, in the order they were added.
    /// </summary>
    public IReadOnlyList<ControlPoint> Points => this.points;

    /// <summary>
    /// The links joining pairs of control stations.
    /// </summary>
    public IReadOnlyList<ControlLink> Links => this.links;

    /// <summary>
    /// The ties joining control stations to observed survey points.
    /// </summary>
    public IReadOnlyList<ControlTie> Ties => this.ties;

    /// <summary>
    /// <see langword="true"/> if the network has no control stations at all.
    /// </summary>
    public bool IsEmpty => this.points.Count == 0;

    /// <summary>
    /// Returns the station with the given identifier, or <see langword="null"/> if there is none.
    /// </summary>
    /// <param name="id">The identifier to look for. Case is ignored.</param>
    public ControlPoint? Find(string? id)
    {
        // A blank or null identifier never matches, even if a station was stored with one.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return this.points.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// <see langword="true"/> if a station with the given identifier is present.
    /// </summary>
    /// <param name="id">The identifier to look for.</param>
    public bool Contains(string? id)
    {
        return this.Find(id) is not null;
    }

    /// <summary>
    /// Appends a control station.
    /// </summary>
    /// <param name="point">The station to add.</param>
    /// <exception cref="ArgumentException">
    /// A station with the same identifier already exists. Identifiers must be unique because
    /// links and ties refer to a station by that identifier alone.
    /// </exception>
    public void Add(ControlPoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        // The duplicate check uses the same case-insensitive match as Find, so adding "cp1" beside
        // "CP1" throws.
        if (this.Contains(point.Id))
        {
            throw new ArgumentException($"The project already has a control station called '{point.Id}'.", nameof(point));
        }

        this.points.Add(point);
    }

    /// <summary>
    /// Inserts a control station at a given position.
    /// </summary>
    /// <remarks>
    /// Undo restores a removed station to the index it had been removed from.
    /// </remarks>
    /// <param name="index">The zero-based position. Clamped to the end of the collection.</param>
    /// <param name="point">The station to add.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is negative.</exception>
    public void Insert(int index, ControlPoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        // Insert does not check for a duplicate identifier, because undo puts back a station that
        // Remove took out.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // An index past the end appends, so a restore still works after later removals shortened
        // the list.
        this.points.Insert(Math.Min(index, this.points.Count), point);
    }

    /// <summary>
    /// The position of the station with the given identifier, or <c>-1</c>.
    /// </summary>
    /// <param name="id">The identifier to look for.</param>
    public int IndexOf(string id)
    {
        for (int index = 0; index < this.points.Count; index++)
        {
            // This uses the same case-insensitive rule as Find, so IndexOf and Find agree on which
            // station an identifier names.
            if (string.Equals(this.points[index].Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Removes the station with the given identifier and every link and tie that referred to it.
    /// </summary>
    /// <returns>
    /// The links and ties that were removed with the station, so the caller can report how much
    /// the deletion took with it. Both lists are empty when the identifier matched nothing.
    /// </returns>
    public (IReadOnlyList<ControlLink> RemovedLinks, IReadOnlyList<ControlTie> RemovedTies) Remove(string id)
    {
        int index = this.IndexOf(id);
        if (index < 0)
        {
            return (Array.Empty<ControlLink>(), Array.Empty<ControlTie>());
        }

        // The station goes first; the links and ties are collected by the identifier passed in,
        // not by the station's stored spelling, so a differently cased id still removes them.
        this.points.RemoveAt(index);

        // The links are copied to a list before anything is removed, so the caller gets the
        // removed links even after RemoveAll has taken them out.
        var removedLinks = this.links
            .Where(l => Matches(l.FromId, id) || Matches(l.ToId, id))
            .ToList();
        var removedTies = this.ties.Where(t => Matches(t.ControlId, id)).ToList();

        // RemoveAll compares by record equality, so any link equal to a removed one goes too; for
        // example, two identical ties both go.
        this.links.RemoveAll(removedLinks.Contains);
        this.ties.RemoveAll(removedTies.Contains);

        return (removedLinks, removedTies);
    }

    /// <summary>
    /// Replaces the station with the same identifier, keeping its position in the list.
    /// </summary>
    /// <param name="point">The station as it should read.</param>
    /// <returns>The station that was replaced, or <see langword="null"/> when there was none.</returns>
    public ControlPoint? Replace(ControlPoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        // The replacement is found by its own identifier, so Replace cannot rename a station; a
        // new id returns null and changes nothing.
        int index = this.IndexOf(point.Id);
        if (index < 0)
        {
            return null;
        }

        var previous = this.points[index];
        this.points[index] = point;
        return previous;
    }

    /// <summary>
    /// Joins two control stations.
    /// </summary>
    /// <remarks>
    /// Returns rather than throws when the link is no use, so a caller rebuilding a project
    /// against a network edited since it was saved can keep what still works.
    /// </remarks>
    /// <param name="link">The link to add.</param>
    /// <returns><see langword="true"/> when the link was added.</returns>
    public bool AddLink(ControlLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        // A link from a station to itself is refused, matched case-insensitively, so "A" to "a"
        // counts as the same station.
        if (Matches(link.FromId, link.ToId)
            || !this.Contains(link.FromId)
            || !this.Contains(link.ToId)
            || this.links.Any(l => l.JoinsSamePairAs(link)))
        {
            return false;
        }

        this.links.Add(link);
        return true;
    }

    /// <summary>
    /// Removes a link between two control stations.
    /// </summary>
    /// <param name="link">The link to remove.</param>
    /// <returns><see langword="true"/> when a matching link was found and removed.</returns>
    public bool RemoveLink(ControlLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        int index = this.links.FindIndex(l => l.JoinsSamePairAs(link));
        if (index < 0)
        {
            return false;
        }

        this.links.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Joins a control station to an observed survey point.
    /// </summary>
    /// <returns><see langword="true"/> when the tie was added.</returns>
    public bool AddTie(ControlTie tie)
    {
        ArgumentNullException.ThrowIfNull(tie);
        bool duplicate = this.ties.Any(t =>
            Matches(t.ControlId, tie.ControlId) && Matches(t.SurveyPointId, tie.SurveyPointId));

        // Only the control end is checked for existence; the survey point may be absent and the
        // tie is still kept.
        if (!this.Contains(tie.ControlId) || duplicate)
        {
            return false;
        }

        this.ties.Add(tie);
        return true;
    }

    /// <summary>
    /// Removes a tie between a control station and an observed survey point.
    /// </summary>
    /// <returns><see langword="true"/> when a matching tie was found and removed.</returns>
    public bool RemoveTie(ControlTie tie)
    {
        ArgumentNullException.ThrowIfNull(tie);
        int index = this.ties.FindIndex(t =>
            Matches(t.ControlId, tie.ControlId) && Matches(t.SurveyPointId, tie.SurveyPointId));

        if (index < 0)
        {
            return false;
        }

        this.ties.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Removes every station, link and tie.
    /// </summary>
    public void Clear()
    {
        this.points.Clear();
        this.links.Clear();
        this.ties.Clear();
    }

    /// <summary>
    /// The region the control stations occupy, or <see langword="null"/> when there are none.
    /// </summary>
    public BoundingBox? Extent()
    {
        // The empty case is handled here so BoundingBox.FromCoordinates is never called with no
        // coordinates.
        return this.points.Count == 0
            ? null
            : BoundingBox.FromCoordinates(this.points.Select(p => p.Position));
    }

    /// <summary>
    /// The straight connections joining control station to control station, ready to draw.
    /// </summary>
    /// <remarks>
    /// A link whose stations no longer exist is skipped rather than reported, as is a link whose
    /// two stations sit on the same spot.
    /// </remarks>
    public IReadOnlyList<ControlConnection> LinkGeometry()
    {
        var connections = new List<ControlConnection>();
        foreach (var link in this.links)
        {
            var from = this.Find(link.FromId);
            var to = this.Find(link.ToId);
            if (from is null || to is null)
            {
                continue;
            }

            // Coincident stations give no defined bearing, so no segment is produced for them
            // rather than a zero-length one.
            if (from.Position.IsCoincidentWith(to.Position))
            {
                continue;
            }

            // The bearing runs from the link's From station to its To station, so swapping the
            // ends turns it round.
            var (bearing, distance) = SurveyMath.Inverse(from.Position, to.Position);
            connections.Add(new ControlConnection(from.Id, to.Id, from.Position, to.Position, bearing, distance));
        }

        return connections;
    }

    /// <summary>
    /// The straight connections joining control station to survey point, ready to draw.
    /// </summary>
    /// <remarks>
    /// The survey points are passed in rather than read from the project, which keeps this class
    /// free of a dependency on the project and makes it straightforward to test.
    /// </remarks>
    /// <param name="surveyPoints">The project's survey points.</param>
    public IReadOnlyList<ControlConnection> TieGeometry(IReadOnlyList<SurveyPoint> surveyPoints)
    {
        ArgumentNullException.ThrowIfNull(surveyPoints);

        var connections = new List<ControlConnection>();
        foreach (var tie in this.ties)
        {
            var control = this.Find(tie.ControlId);
            if (control is null)
            {
                continue;
            }

            // The first survey point matching the identifier without regard to case is used; later
            // duplicates are ignored.
            var point = surveyPoints.FirstOrDefault(p => string.Equals(p.Id, tie.SurveyPointId, StringComparison.OrdinalIgnoreCase));
            if (point is null)
            {
                continue;
            }

            // A coincident pair is skipped for the same reason as for links: it has no bearing.
            if (control.Position.IsCoincidentWith(point.Position))
            {
                continue;
            }

            var (bearing, distance) = SurveyMath.Inverse(control.Position, point.Position);
            connections.Add(new ControlConnection(control.Id, point.Id, control.Position, point.Position, bearing, distance));
        }

        return connections;
    }

    private static bool Matches(string? left, string? right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
