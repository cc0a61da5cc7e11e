// Stand-in for ACadSharp (not served by the package registry): a CAD drawing as read by this
// stand-in's DxfReader or DwgReader. It holds the netDxf stand-in's document underneath and shows
// its model space, layers and header the way ACadSharp's callers read them.
using ACadSharp.Entities;
using ACadSharp.Tables;
using netDxf;

namespace ACadSharp;

/// <summary>AutoCAD releases by their file version code.</summary>
public enum ACadVersion
{
    Unknown,
    AC1009,
    AC1012,
    AC1014,
    AC1015,
    AC1018,
    AC1021,
    AC1024,
    AC1027,
    AC1032,
}

public sealed class CadDocument
{
    internal CadDocument(DxfDocument source)
    {
        Source = source;
        Header = new CadHeader(source);
        var layers = source.Layers.Select(l => new Layer(l.Name)).ToList();
        Layers = layers;
        Layer LayerOf(netDxf.Tables.Layer layer)
        {
            var found = layers.FirstOrDefault(l => l.Name.Equals(layer.Name, StringComparison.OrdinalIgnoreCase));
            if (found is null)
            {
                found = new Layer(layer.Name);
                layers.Add(found);
            }

            return found;
        }

        ModelSpace = new BlockRecord([.. source.Entities.InLayout(netDxf.Objects.Layout.ModelSpaceName).Select(e => Entity.From(e, LayerOf))]);
    }

    /// <summary>The netDxf stand-in's document this one shows.</summary>
    internal DxfDocument Source { get; }

    public CadHeader Header { get; }
    public BlockRecord ModelSpace { get; }
    public IEnumerable<Layer> Layers { get; }
}

public sealed class CadHeader
{
    private readonly DxfDocument source;

    internal CadHeader(DxfDocument source) => this.source = source;

    /// <summary>The $INSUNITS code.</summary>
    public int InsUnits => (int)source.DrawingVariables.InsUnits;

    public ACadVersion Version
    {
        get => Enum.TryParse<ACadVersion>(source.DrawingVariables.VersionCode, out var version) ? version : ACadVersion.Unknown;
        set => source.DrawingVariables.VersionCode = value.ToString();
    }

    /// <summary>$ANGBASE in radians (DXF holds it in degrees).</summary>
    public double AngleBase
    {
        get => source.DrawingVariables.AngBase * Math.PI / 180.0;
        set => source.DrawingVariables.AngBase = value * 180.0 / Math.PI;
    }
}
