namespace DalveDex.Tests.Export;

/// <summary>Small DXF files as another CAD program writes them, from group-code/value pairs joined by '|'.</summary>
internal static class DxfFiles
{
    public static string Text(string version, int units, string entities, string blocks = "") =>
        string.Join("\n", $"0|SECTION|2|HEADER|9|$ACADVER|1|{version}|9|$INSUNITS|70|{units}|0|ENDSEC|0|SECTION|2|BLOCKS|{blocks}0|ENDSEC|0|SECTION|2|ENTITIES|{entities}0|ENDSEC|0|EOF".Split('|')) + "\n";

    public static string Rectangle(string layer, double x0, double y0, double x1, double y1) =>
        $"0|LWPOLYLINE|8|{layer}|90|4|70|1|10|{x0}|20|{y0}|10|{x1}|20|{y0}|10|{x1}|20|{y1}|10|{x0}|20|{y1}|";
}
