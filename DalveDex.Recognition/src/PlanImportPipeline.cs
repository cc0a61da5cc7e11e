/*
 * Reads and analyses a plan file through PlanFileReader.AnalyseAsync, then builds the review from
 * that analysis on a pool thread, reporting progress 0.9 before the build and 1.0 after it.
 */
namespace DalveDex.Recognition;

/// <summary>Reads a plan file off the UI thread and builds the reviewable result.</summary>
public static class PlanImportPipeline
{
    public static async Task<PlanImportReview> RunAsync(
        string path,
        IOcrEngine? ocr,
        IProgress<ImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var analysis = await PlanFileReader.AnalyseAsync(path, ocr, progress, cancellationToken).ConfigureAwait(false);

        progress?.Report(new ImportProgress("Interpreting the plan", 0.9));
        // The token can stop Build before it starts, but not once it is running.
        var review = await Task.Run(() => PlanImportReview.Build(analysis), cancellationToken).ConfigureAwait(false);

        progress?.Report(new ImportProgress("Done", 1.0));
        return review;
    }
}
