using System.Text.Json;

namespace DalveDex.Licensing;

/// <summary>
/// One thing the licence can turn on or off. The id is the exact name the server puts in the token.
/// </summary>
public sealed record CapabilityDefinition(string Id, string Name, string Description);

/// <summary>
/// A plan: a named set of capabilities, loaded from the embedded tier catalogue (tiers.json).
/// </summary>
public sealed record TierDefinition(string Id, string Name, string Description, IReadOnlyList<string> Features)
{
    /// <summary>
    /// Ordinal and case-sensitive, matching the exact capability names the server sends.
    /// </summary>
    public bool Includes(string capability) => Features.Contains(capability, StringComparer.Ordinal);
}

/// <summary>
/// The plans and the capabilities they grant.
/// </summary>
public static class LicenseTiers
{
    // Embedded rather than read from disk, and read once.
    private static readonly Lazy<Catalogue> Loaded = new(Load);

    public static IReadOnlyList<TierDefinition> All => Loaded.Value.Tiers;

    public static IReadOnlyList<CapabilityDefinition> Capabilities => Loaded.Value.Capabilities;

    /// <summary>The tier with this name, or null. Plan names are case-insensitive.</summary>
    public static TierDefinition? Find(string? id) => string.IsNullOrWhiteSpace(id)
        ? null
        : All.FirstOrDefault(t => string.Equals(t.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The plans that include a capability, in reverse catalogue order — for "which plan do I need".</summary>
    public static IReadOnlyList<TierDefinition> Including(string capability)
    {
        // Reversed so the last plan in the catalogue comes first; this assumes the catalogue lists
        // plans from smallest to largest.
        return [.. All.Where(t => t.Includes(capability)).Reverse()];
    }

    public static CapabilityDefinition? Capability(string id) =>
        Capabilities.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));

    private static Catalogue Load()
    {
        // The resource name must match the embedded name exactly; a build without it fails on
        // first access, and Lazy stores that exception for every later call.
        using var stream = typeof(LicenseTiers).Assembly.GetManifestResourceStream("tiers.json")
            ?? throw new InvalidOperationException("The licence tier catalogue is missing from this build.");

        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;

        // Any missing property throws when the catalogue loads, and null strings are taken as
        // given.
        var capabilities = root.GetProperty("capabilities").EnumerateArray()
            .Select(c => new CapabilityDefinition(
                c.GetProperty("id").GetString()!,
                c.GetProperty("name").GetString()!,
                c.GetProperty("description").GetString()!))
            .ToList();

        var tiers = root.GetProperty("tiers").EnumerateArray()
            .Select(t =>
            {
                var id = t.GetProperty("id").GetString()!;
                var name = t.GetProperty("name").GetString()!;
                var description = t.GetProperty("description").GetString()!;
                IReadOnlyList<string> features = [.. t.GetProperty("features").EnumerateArray().Select(f => f.GetString()!)];
                return new TierDefinition(id, name, description, features);
            })
            .ToList();

        return new Catalogue(capabilities, tiers);
    }

    private sealed record Catalogue(IReadOnlyList<CapabilityDefinition> Capabilities, IReadOnlyList<TierDefinition> Tiers);
}
