// Stand-in for netDxf (not served by the package registry): the DXF versions written and the HEADER
// section's variables.
using netDxf.Units;

namespace netDxf.Header;

/// <summary>DXF releases this stand-in reads and writes (AutoCAD 2000 and later), by $ACADVER code.</summary>
public enum DxfVersion
{
    AutoCad2000,
    AutoCad2004,
    AutoCad2007,
    AutoCad2010,
    AutoCad2013,
    AutoCad2018,
}

/// <summary>A header variable written as given: its name, group code and value.</summary>
public sealed class HeaderVariable
{
    public HeaderVariable(string name, short groupCode, object value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);
        Name = name.StartsWith('$') ? name : "$" + name;
        GroupCode = groupCode;
        Value = value;
    }

    public string Name { get; }
    public short GroupCode { get; }
    public object Value { get; }
}

/// <summary>The HEADER section.</summary>
public sealed class HeaderVariables
{
    internal static readonly (DxfVersion Version, string Code)[] Codes =
    [
        (DxfVersion.AutoCad2000, "AC1015"),
        (DxfVersion.AutoCad2004, "AC1018"),
        (DxfVersion.AutoCad2007, "AC1021"),
        (DxfVersion.AutoCad2010, "AC1024"),
        (DxfVersion.AutoCad2013, "AC1027"),
        (DxfVersion.AutoCad2018, "AC1032"),
    ];

    internal HeaderVariables(string versionCode) => VersionCode = versionCode;

    /// <summary>The $ACADVER code as written or read (e.g. AC1024); older codes are kept as read.</summary>
    internal string VersionCode { get; set; }

    public DxfVersion AcadVer
    {
        get => Codes.FirstOrDefault(c => c.Code == VersionCode) is { Code: not null } known
            ? known.Version
            : throw new InvalidOperationException($"{VersionCode} is not a DXF version this library handles.");
        set => VersionCode = CodeOf(value);
    }

    public DrawingUnits InsUnits { get; set; } = DrawingUnits.Unitless;
    public LinearUnitType LUnits { get; set; } = LinearUnitType.Decimal;
    public short LUprec { get; set; } = 4;
    public AngleUnitType AUnits { get; set; } = AngleUnitType.DecimalDegrees;
    public short AUprec { get; set; }

    /// <summary>$ANGBASE, in degrees as DXF stores it.</summary>
    internal double AngBase { get; set; }

    /// <summary>$ANGDIR: 0 counter-clockwise, 1 clockwise.</summary>
    internal short AngDir { get; set; }

    internal Dictionary<string, HeaderVariable> Custom { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds or replaces a variable the writer emits after the standard ones.</summary>
    public void AddCustomVariable(HeaderVariable variable)
    {
        ArgumentNullException.ThrowIfNull(variable);
        Custom[variable.Name] = variable;
    }

    internal static string CodeOf(DxfVersion version) => Codes.First(c => c.Version == version).Code;
}
