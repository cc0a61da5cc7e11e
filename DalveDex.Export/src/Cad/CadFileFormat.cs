namespace DalveDex.Export.Cad;

/// <summary>
/// Which reader produced the content.
/// </summary>
public enum CadFileFormat { Dxf, Dwg }

/// <summary>
/// Each kind sets how many mapped vertices the importer needs to build it.
/// </summary>
public enum ImportedCadKind
{
    Point,
    Polyline,
    Polygon,
    Text,
}
