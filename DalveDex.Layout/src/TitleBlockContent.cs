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

    // The named fields a template placeholder can stand for, each read by its own name.
    public string Owner => Get(nameof(Owner));
    public string Street => Get(nameof(Street));
    public string Location => Get(nameof(Location));
    public string LocalGovernment => Get(nameof(LocalGovernment));
    public string State => Get(nameof(State));
    public string Scale => Get(nameof(Scale));
    public string Area => Get(nameof(Area));
    public string Origin => Get(nameof(Origin));
    public string Date => Get(nameof(Date));
    public string Surveyor => Get(nameof(Surveyor));
    public string SurveyFirm => Get(nameof(SurveyFirm));
    public string Registration => Get(nameof(Registration));
    public string PlanNumber => Get(nameof(PlanNumber));
    public string ProjectName => Get(nameof(ProjectName));
    public string Client => Get(nameof(Client));
    public string Town => Get(nameof(Town));
    public string Purpose => Get(nameof(Purpose));
    public string DrawnBy => Get(nameof(DrawnBy));
    public string SurveyedBy => Get(nameof(SurveyedBy));
    public string FirmRegistration => Get(nameof(FirmRegistration));
    public string ProjectNumber => Get(nameof(ProjectNumber));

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
