using System.Globalization;

namespace DalveDex.Layout;

/// <summary>
/// The fixed, lot-level fields of a survey title block: the header block and
/// the client / located / surveyor panel. Shared by every sheet of a multi-sheet
/// plan, so changing the client changes it everywhere.
/// </summary>
/// <remarks>
/// Deliberately free of geometry and survey calculation: these are administrative
/// labels, not survey facts, and belong in no rule engine.
/// </remarks>
public sealed class TitleBlockContent
{
    /// <summary>
    /// Field names are case-insensitive, so "client" and "Client" address the same entry.
    /// </summary>
    private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

    public void Set(string field, string value)
    {
        // A blank field name throws; a null value is stored as empty text.
        ArgumentException.ThrowIfNullOrWhiteSpace(field);
        values[field] = value ?? string.Empty;
    }

    /// <summary>
    /// An unset field reads as empty text rather than failing, so a title block can render with
    /// gaps.
    /// </summary>
    public string Get(string field) => values.TryGetValue(field, out var v) ? v : string.Empty;

    public static TitleBlockContent Create(
        string client,
        string location,
        string localGovernment,
        string state,
        string surveyor,
        string planNumber,
        string coordinateSystem,
        string areaText,
        PlanScale scale,
        DateTimeOffset date)
    {
        var content = new TitleBlockContent();
        content.Set("Client", client);
        content.Set("Location", location);
        content.Set("LocalGovernment", localGovernment);
        content.Set("State", state);
        content.Set("Surveyor", surveyor);
        content.Set("PlanNumber", planNumber);
        content.Set("CoordinateSystem", coordinateSystem);
        content.Set("Area", areaText);
        // Scale text is whatever PlanScale's ToString gives.
        content.Set("Scale", scale.ToString());
        // The date is written as day, month name and four-digit year in the current culture, so
        // month names follow the machine's language.
        content.Set("Date", date.ToString("d MMMM yyyy", CultureInfo.CurrentCulture));
        return content;
    }
}
