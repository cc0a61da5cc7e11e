using DalveDex.Survey;

namespace DalveDex.Recognition;

/// <summary>
/// One recognised table on a plan: its printed name, its page, and the texts
/// that make up the table.
/// </summary>
/// <remarks>
/// A candidate's review is built from exactly its own texts. This matters on a
/// page that holds more than one table, where the whole page's text would
/// describe more than the one table.
/// </remarks>
/// <param name="Name">The table's printed name.</param>
/// <param name="Page">The real page.</param>
/// <param name="Texts">Exactly the selected texts.</param>
public sealed record CoordinateTableCandidate(
    string Name,
    ImportPage Page,
    IReadOnlyList<RecognisedText> Texts)
{
    /// <summary>
    /// This candidate's review: built from the page with only the selected
    /// texts, with its fields read off the page's own texts.
    /// </summary>
    public PlanImportReview Review(PlanFileAnalysis analysis)
    {
        var scoped = analysis with { Pages = [Page with { Texts = Texts }] };
        var read = PlanImportReview.Build(scoped);

        // The labelled fields are read off the page's own texts.
        var fields = PlanInterpreter.Interpret(Page.Texts).Fields;
        var items = new List<ImportItem>();
        items.AddRange(fields.Select(f => new ImportItem(
            ImportItemKind.Field, f.Key, f.Label, f.Value, f.Confidence, f.Source, f.Evidence)));

        // Every other detection of the scoped review is carried over.
        items.AddRange(read.Items.Where(i => i.Kind != ImportItemKind.Field));

        return new PlanImportReview(read.Analysis, read.Interpretation with { Fields = fields }, read.Parcel, items, read.Messages);
    }
}
