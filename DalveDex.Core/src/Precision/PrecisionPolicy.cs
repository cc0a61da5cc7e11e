namespace DalveDex.Core.Precision;

/// <summary>Where a value is being shown or written out.</summary>
public enum PrecisionScope
{
    Display,
    Export,
    Report,
}

/// <summary>Decimal places for each quantity, fixed per scope so a value never shows one precision here and another there.</summary>
public readonly record struct PrecisionRule(int Coordinates, int Distances, int Areas, int BearingSeconds);

/// <summary>How a displayed or exported value is rounded. One policy type for the whole product.</summary>
public sealed class PrecisionPolicy
{
    /// <summary>
    /// Every scope is filled by the constructor, so the throw in For only triggers on a value cast
    /// outside the enum.
    /// </summary>
    private readonly Dictionary<PrecisionScope, PrecisionRule> rules;

    public PrecisionPolicy(PrecisionRule display, PrecisionRule export, PrecisionRule report)
    {
        Validate(display, nameof(display));
        Validate(export, nameof(export));
        Validate(report, nameof(report));
        rules = new Dictionary<PrecisionScope, PrecisionRule>
        {
            [PrecisionScope.Display] = display,
            [PrecisionScope.Export] = export,
            [PrecisionScope.Report] = report,
        };
    }

    /// <summary>The rule in force for <paramref name="scope"/>.</summary>
    public PrecisionRule For(PrecisionScope scope)
        => rules.TryGetValue(scope, out var rule) ? rule : throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unknown precision scope.");

    private static void Validate(PrecisionRule rule, string parameterName)
    {
        // Fifteen is the cap because Math.Round on double accepts at most 15 decimal places.
        foreach (var places in new[] { rule.Coordinates, rule.Distances, rule.Areas, rule.BearingSeconds })
            if (places is < 0 or > 15)
                throw new ArgumentOutOfRangeException(parameterName, places, "Decimal places must be between 0 and 15.");
    }

    /// <summary>
    /// The screen shows millimetre coordinates, two places for distances and areas and whole bearing seconds.
    /// Export and Report agree with each other, so a report never has more precision than its documents.
    /// </summary>
    public static PrecisionPolicy Default { get; } = new(
        display: new PrecisionRule(Coordinates: 3, Distances: 2, Areas: 2, BearingSeconds: 0),
        export: new PrecisionRule(Coordinates: 3, Distances: 3, Areas: 3, BearingSeconds: 1),
        report: new PrecisionRule(Coordinates: 3, Distances: 3, Areas: 3, BearingSeconds: 1));
}
