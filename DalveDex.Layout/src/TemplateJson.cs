using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveDex.Layout;

/// <summary>The one set of JSON options a plan template is written and read back with.</summary>
public static class TemplateJson
{
    /// <summary>Indented, with enums written by name, so a saved template reads and diffs as text.</summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
