namespace DalveDex.Data.Import;

/// <summary>What a column in a text survey file is for.</summary>
public enum ColumnRole
{
    /// <summary>The column is not used.</summary>
    Ignore,

    Easting,

    Northing,

    Elevation,

    /// <summary>Peg name, station name, control number.</summary>
    PointId,

    Description,
}

/// <summary>
/// Which column of a text survey file holds which coordinate, and how the file
/// is laid out.
///
/// <para>There is no standard layout for a survey text file in Australia.
/// Coordinates arrive as <c>E/N</c>, <c>N/E</c>, <c>X/Y</c> or unlabelled
/// columns. The header row, when there is one, is the only thing that says
/// which is which, and it is not a reliable thing to rely on.</para>
///
/// <para>This type holds the user's answer to "which column is which" so the
/// same reading of a file can be produced more than once - to preview the first
/// few rows, then to import the whole file - without asking twice.</para>
/// </summary>
public sealed class ColumnMapping
{
    /// <summary>
    /// Whether the first row of the file is a list of column names rather than
    /// data.
    /// </summary>
    public bool HasHeaderRow { get; set; } = true;

    private readonly Dictionary<ColumnRole, int> columns = new();

    public int? IndexOf(ColumnRole role)
        => columns.TryGetValue(role, out int index) ? index : null;

    /// <summary>
    /// Assigns a column to a role. A column holds one role at a time: any role
    /// the column held before is taken off it, so the user does not have to
    /// untick one box to move the other.
    /// </summary>
    public void Assign(ColumnRole role, int? columnIndex)
    {
        // Ignore is never stored; unassigned columns report Ignore through RoleOf instead.
        if (role == ColumnRole.Ignore)
        {
            return;
        }

        // A null index unassigns the role only; the column itself is left holding nothing.
        if (columnIndex is not { } index)
        {
            columns.Remove(role);
            return;
        }

        // Clear every role already on this column first, so each column holds at most one role.
        // Copied to a list because the dictionary cannot be changed while it is enumerated.
        foreach (ColumnRole held in columns.Where(p => p.Value == index).Select(p => p.Key).ToList())
        {
            columns.Remove(held);
        }

        columns[role] = index;
    }

    /// <summary>What role a column has, or <see cref="ColumnRole.Ignore"/> if none.</summary>
    public ColumnRole RoleOf(int columnIndex)
    {
        foreach ((ColumnRole role, int index) in columns)
        {
            if (index == columnIndex)
            {
                return role;
            }
        }

        return ColumnRole.Ignore;
    }

    /// <summary>True when there is enough to import coordinates at all.</summary>
    public bool IsComplete => columns.ContainsKey(ColumnRole.Easting)
                              && columns.ContainsKey(ColumnRole.Northing);

    /// <summary>What is missing, in a sentence the user can act on.</summary>
    public string? DescribeGap()
    {
        var missing = new List<string>();

        if (!columns.ContainsKey(ColumnRole.Easting))
        {
            missing.Add("easting");
        }

        if (!columns.ContainsKey(ColumnRole.Northing))
        {
            missing.Add("northing");
        }

        // With both missing this reads "Choose which column holds the easting and the northing."
        return missing.Count == 0
            ? null
            : "Choose which column holds the " + string.Join(" and the ", missing) + ".";
    }

    /// <summary>
    /// A first guess at the mapping from the column names.
    /// </summary>
    public static ColumnMapping Propose(IReadOnlyList<string> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);

        var mapping = new ColumnMapping { HasHeaderRow = true };

        for (int i = 0; i < headers.Count; i++)
        {
            ColumnRole role = RecogniseHeader(headers[i]);
            // The first matching header wins, so in "E, East" the easting is column 0 and the
            // later column stays unassigned.
            if (role != ColumnRole.Ignore && mapping.IndexOf(role) is null)
            {
                mapping.Assign(role, i);
            }
        }

        return mapping;
    }

    /// <summary>
    /// The commonest unlabelled layout in the field: number, easting, northing,
    /// optionally a level.
    /// </summary>
    public static ColumnMapping ProposeByPosition(int columnCount)
    {
        var mapping = new ColumnMapping { HasHeaderRow = false };

        // One or no columns gets an empty mapping, which IsComplete then reports as incomplete.
        if (columnCount >= 3)
        {
            mapping.Assign(ColumnRole.PointId, 0);
            mapping.Assign(ColumnRole.Easting, 1);
            // With three columns, 0 is the point id, 1 easting, 2 northing; a fourth becomes the
            // level.
            mapping.Assign(ColumnRole.Northing, 2);
            if (columnCount >= 4)
            {
                mapping.Assign(ColumnRole.Elevation, 3);
            }
        }
        else if (columnCount == 2)
        {
            mapping.Assign(ColumnRole.Easting, 0);
            mapping.Assign(ColumnRole.Northing, 1);
        }

        return mapping;
    }

    /// <summary>
    /// Swaps easting and northing - the commonest correction when the wrong
    /// column landed under a coordinate's heading - without losing which
    /// columns hold them.
    /// </summary>
    public void SwapEastingAndNorthing()
    {
        int? easting = IndexOf(ColumnRole.Easting);
        int? northing = IndexOf(ColumnRole.Northing);

        // Both roles are removed before either is re-added, otherwise writing one would overwrite
        // the index the other still needs.
        columns.Remove(ColumnRole.Easting);
        columns.Remove(ColumnRole.Northing);

        // If only one of the two was set, it simply moves to the other role, leaving the first
        // unset.
        if (northing is { } n)
        {
            columns[ColumnRole.Easting] = n;
        }

        if (easting is { } e)
        {
            columns[ColumnRole.Northing] = e;
        }
    }

    private static ColumnRole RecogniseHeader(string header)
    {
        // Only letters are kept, so "Easting (m)", "E_1" and "east" all reduce to a recognised
        // word; digits and punctuation never count.
        string h = new(header.Where(char.IsLetter).ToArray());

        return h.ToUpperInvariant() switch
        {
            "E" or "X" or "EAST" or "EASTING" or "EASTINGS" or "XCOORD" or "XCOORDINATE" => ColumnRole.Easting,
            "N" or "Y" or "NORTH" or "NORTHING" or "NORTHINGS" or "YCOORD" or "YCOORDINATE" => ColumnRole.Northing,
            "Z" or "RL" or "ELEV" or "ELEVATION" or "LEVEL" or "HEIGHT" => ColumnRole.Elevation,
            "ID" or "PT" or "NO" or "POINT" or "POINTID" or "POINTNO" or "POINTNUMBER"
                 or "STN" or "STNID" or "STATION" or "STATIONID" or "NAME" or "NUMBER"
                 or "CONTROL" or "CONTROLID" or "CONTROLNO" or "CONTROLNUMBER"
                 or "BEACON" or "BEACONID" or "BEACONNO" or "BEACONNUMBER"
                 or "PILLAR" or "PILLARNO" or "PTNO" => ColumnRole.PointId,
            "DESC" or "DESCRIPTION" or "CODE" or "NOTE" or "NOTES" or "REMARK" or "REMARKS" => ColumnRole.Description,
            _ => ColumnRole.Ignore,
        };
    }
}
