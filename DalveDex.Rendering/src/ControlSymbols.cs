using DalveDex.Core.Styling;

namespace DalveDex.Rendering;

/// <summary>The selectable control-point symbol sets.</summary>
public static class ControlSymbols
{
    /// <summary>The default — the survey triangles.</summary>
    public const string DefaultStyleName = "Triangle";

    /// <summary>
    /// The order is load-bearing: Resolve falls back to the first entry, so the triangle set must
    /// stay at index 0 for DefaultStyleName to hold, and All and Names expose this same order.
    /// </summary>
    private static readonly IControlSymbolStyle[] Styles =
    [
        new TriangleControlSymbol(),
        new SurveyControlSymbol(),
        new CircleControlSymbol(),
        new MonumentControlSymbol(),
        new CrossControlSymbol(),
        new PillarControlSymbol(),
        new TraverseStationSymbol(),
        new TertiaryControlSymbol(),
        new ReferenceControlSymbol(),
    ];

    /// <summary>Black — the ink the symbol sets are drawn in.</summary>
    public static RgbaColor Ink { get; } = new(0, 0, 0, 255);

    /// <summary>Every style, in fixed order (the settings dropdown's source).</summary>
    public static IReadOnlyList<IControlSymbolStyle> All => Styles;

    /// <summary>The style names, in fixed order.</summary>
    public static IReadOnlyList<string> Names { get; } = [.. Styles.Select(static s => s.Name)];

    /// <summary>Resolves a style by name (case-insensitive), falling back to <see cref="DefaultStyleName"/>.</summary>
    public static IControlSymbolStyle Resolve(string name)
        => Styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
           ?? Styles[0];
}
