namespace DalveDex.Layout.Templates;

/// <summary>
/// The text a template's fill-in entity draws.
/// </summary>
/// <remarks>
/// <para>
/// A placeholder such as <c>{OWNER}</c> stands for one member of the title block's content, which
/// is how one template serves many surveys.
/// </para>
/// <para>
/// <b>An entity with no field decides its own words</b>; placeholders still
/// expand inside it.
/// </para>
/// </remarks>
public static class TemplateFields
{
    /// <summary>
    /// The names a placeholder may spell, in one list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        "OWNER", "STREET", "LOCATION", "LGA", "STATE", "SCALE", "AREA", "ORIGIN",
        "DATE", "SURVEYOR", "FIRM", "REGISTRATION", "PLAN_NUMBER", "PROJECT_NAME", "CLIENT",
        "TITLE", "DRAWN_BY", "SURVEYED_BY", "FIRM_REGISTRATION", "PROJECT_NUMBER", "TOWN",
    ];

    // Which member a placeholder spells: each placeholder stands for ONE member.
    private static readonly Dictionary<string, string> TitleFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OWNER"] = nameof(TitleBlockContent.Owner)
        , ["STREET"] = nameof(TitleBlockContent.Street)
        , ["LOCATION"] = nameof(TitleBlockContent.Location)
        , ["LGA"] = nameof(TitleBlockContent.LocalGovernment)
        , ["STATE"] = nameof(TitleBlockContent.State)
        , ["SCALE"] = nameof(TitleBlockContent.Scale)
        , ["AREA"] = nameof(TitleBlockContent.Area)
        , ["ORIGIN"] = nameof(TitleBlockContent.Origin)
        , ["DATE"] = nameof(TitleBlockContent.Date)
        , ["SURVEYOR"] = nameof(TitleBlockContent.Surveyor)
        , ["FIRM"] = nameof(TitleBlockContent.SurveyFirm)
        , ["REGISTRATION"] = nameof(TitleBlockContent.Registration)
        , ["PLAN_NUMBER"] = nameof(TitleBlockContent.PlanNumber)
        , ["PROJECT_NAME"] = nameof(TitleBlockContent.ProjectName)
        , ["CLIENT"] = nameof(TitleBlockContent.Client)
        , ["TOWN"] = nameof(TitleBlockContent.Town)
        , ["TITLE"] = nameof(TitleBlockContent.Purpose)
        , ["DRAWN_BY"] = nameof(TitleBlockContent.DrawnBy)
        , ["SURVEYED_BY"] = nameof(TitleBlockContent.SurveyedBy)
        , ["FIRM_REGISTRATION"] = nameof(TitleBlockContent.FirmRegistration)
        , ["PROJECT_NUMBER"] = nameof(TitleBlockContent.ProjectNumber),
    };

    /// <summary>Every placeholder, written as the template carries it, to its own blank.</summary>
    public static TitleBlockContent Placeholders()
    {
        var content = new TitleBlockContent();
        // Each member is set to its own braced placeholder, so a template preview shows where each
        // field would land.
        foreach (var (field, id) in TitleFields)
            content.Set(id, "{" + field + "}");
        return content;
    }

    /// <summary>The value a placeholder names, or null when the placeholder is unknown or its blank is empty.</summary>
    public static string? Value(string field, TitleBlockContent title)
    {
        System.ArgumentNullException.ThrowIfNull(title);
        // Braces and surrounding spaces are stripped first, so "OWNER", "{owner}" and " {Owner} "
        // all find the same member; the dictionary ignores case.
        if (!TitleFields.TryGetValue(field.Trim().Trim('{', '}'), out var id)) return null;
        return title.Get(id);
    }

    /// <summary>
    /// What an entity draws — its field's value, else its text with the placeholders expanded, and blank when that left nothing.
    /// </summary>
    public static string Resolve(TemplateEntity entity, TitleBlockContent title)
    {
        System.ArgumentNullException.ThrowIfNull(entity);
        System.ArgumentNullException.ThrowIfNull(title);

        // A field that resolves to a non-null value wins outright, and the entity's text is then
        // never used.
        if (!string.IsNullOrWhiteSpace(entity.Field) && Value(entity.Field, title) is { } member)
            return member;

        var text = entity.Text;
        foreach (var field in All)
        {
            var placeholder = "{" + field + "}";
            // Matching ignores case, so "{owner}" inside text expands the same way as "{OWNER}".
            if (text.Contains(placeholder, StringComparison.OrdinalIgnoreCase))
                text = text.Replace(placeholder
                    , Value(field, title) ?? string.Empty
                    , StringComparison.OrdinalIgnoreCase);
        }
        // Text that is only whitespace after expansion collapses to empty, so an all-blank line
        // draws nothing; otherwise the text keeps its own spacing.
        return text.Trim().Length == 0 ? string.Empty : text;
    }
}
