using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// A point that is known before anything is measured, used to carry the traverse rigidly into
/// an adjustment.
/// </summary>
/// <remarks>
/// <para>
/// Control stations are deliberately kept apart from the surveyed points. A special survey
/// point can equally record <c>IncludeInTraverse = false</c>, but that is the wrong place for
/// one: control belongs to the project rather than to the traverse being measured, and the
/// adjustment wants them as a list of their own. Keeping them out of the survey points also
/// means Renumber, the traverse check and the sequential JSON all leave them alone without
/// each needing to know what a control station is.
/// </para>
/// <para>
/// A station names the coordinate system it was given in, defaulting to <c>Not set</c> to match
/// <see cref="SurveyPoint.CoordinateSystem"/>.
/// </para>
/// </remarks>
public sealed record ControlPoint
{
    /// <summary>The unique identifier of the control station.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// The held position of the station.
    /// </summary>
    /// <remarks>
    /// Elevation is part of the coordinate rather than a separate field on the station.
    /// </remarks>
    public required Coordinate Position { get; init; }

    /// <summary>The coordinate system the station was given in, as free text.</summary>
    public string CoordinateSystem { get; init; } = "Not set";

    /// <summary>An optional description, such as the surveying plan the station came from.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// An optional survey order grading such as First, Second, Third or Fourth.
    /// </summary>
    /// <remarks>
    /// Free text rather than an enumeration so a jurisdiction's own wording survives the round trip.
    /// </remarks>
    public string Order { get; init; } = string.Empty;

    /// <summary>An optional monument reference, such as a peg description or trig station number.</summary>
    public string Monument { get; init; } = string.Empty;

    /// <summary>An optional source reference, such as the title or plan the station was taken from.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>The date the station was observed or adopted, if it is known.</summary>
    public DateTimeOffset? ObservationDate { get; init; }

    /// <summary>Free text notes about the station.</summary>
    public string Notes { get; init; } = string.Empty;

    /// <summary>
    /// <see langword="true"/> when the station carries a height.
    /// </summary>
    /// <remarks>
    /// Convenience forwarding to the coordinate.
    /// </remarks>
    public bool HasElevation => this.Position.HasElevation;

    /// <summary>
    /// Creates a control station.
    /// </summary>
    /// <param name="id">The unique identifier. Surrounding whitespace is trimmed.</param>
    /// <param name="position">The held position of the station.</param>
    /// <param name="coordinateSystem">An optional name for the coordinate system.</param>
    /// <exception cref="ArgumentException">The identifier is missing or the coordinate is not a number.</exception>
    public static ControlPoint Create(string id, Coordinate position, string coordinateSystem = "Not set")
    {
        // This runs before Trim, so an id made of whitespace alone is refused and never stored as
        // empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // IsValid is checked so a station can never carry a coordinate that is not a number into
        // Inverse or the extent.
        if (!position.IsValid)
        {
            throw new ArgumentException($"Control station '{id}' has a coordinate that is not a number.", nameof(position));
        }

        return new ControlPoint
        {
            Id = id.Trim(),
            Position = position,
            CoordinateSystem = string.IsNullOrWhiteSpace(coordinateSystem) ? "Not set" : coordinateSystem.Trim()
        };
    }

    /// <summary>
    /// <see langword="true"/> when this station and the project are expressed the same way.
    /// </summary>
    /// <remarks>
    /// Either side left unnamed counts as agreeing, because an unnamed coordinate system is the
    /// normal case and should not raise a warning on every import. Comparison is case-insensitive
    /// and ignores surrounding whitespace.
    /// </remarks>
    /// <param name="projectCoordinateSystem">The name recorded on the project.</param>
    public bool AgreesWith(string? projectCoordinateSystem)
    {
        if (IsUnstated(this.CoordinateSystem) || IsUnstated(projectCoordinateSystem))
        {
            return true;
        }

        // The null-forgiving operator is sound here because IsUnstated has already returned true
        // for a null project name.
        return string.Equals(
            this.CoordinateSystem.Trim(),
            projectCoordinateSystem!.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnstated(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            || value.Trim().Equals("Not set", StringComparison.OrdinalIgnoreCase);
    }
}
