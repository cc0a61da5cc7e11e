/*
 * Lists export formats, DXF survey units and export message severities.
 */
namespace DalveDex.Export;

public enum DxfSurveyUnits
{
    Metres,
    Feet,
}

public enum ExportFormat
{
    Pdf,
    Png,
    Dxf,
    Kml,
    Kmz,
}

public enum ExportSeverity
{
    Information,
    Warning,
    Error,
}
