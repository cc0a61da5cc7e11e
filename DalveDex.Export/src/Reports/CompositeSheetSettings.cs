/*
 * Holds the settings for a composite plan sheet. Width and Height are required, and the
 * title-block text has defaults. The date defaults to the invariant-culture long form, taken when
 * each instance is created.
 */
using System.Globalization;

using DalveDex.Core;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;

using SkiaSharp;

namespace DalveDex.Export.Reports;

public sealed record CompositeSheetSettings {
    public required double Width { get; init; }
    public required double Height { get; init; }
    /// <summary>
    /// Stays 0 unless set, because no default scale is given.
    /// </summary>
    public int Denominator { get; init; }
    public string Title { get; init; } = "Composite Plan";
    public string Project { get; init; } = string.Empty;
    public string Client { get; init; } = string.Empty;
    public string Surveyor { get; init; } = string.Empty;
    public string Date { get; init; } = System.DateTime.Now.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
    public string Footer { get; init; } = string.Empty;
}
