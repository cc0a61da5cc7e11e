namespace DalveDex.Licensing;

/// <summary>
/// The pure decision behind every tier check — <c>LicenseGate</c> is only a holder around it.
/// Kept separate and deterministic so the product rule (which tier includes what) is tested
/// without a licence on disk or a running application.
/// </summary>
public static class LicenseEntitlements
{
    /// <summary>
    /// Maps the named feature onto the tier capability that grants it, so every
    /// <c>LicenseGate.Demand(LicensedFeature.X)</c> call keeps working unchanged.
    /// </summary>
    public static string CapabilityFor(LicensedFeature feature) => feature switch
    {
        LicensedFeature.ControlSurvey => "ControlMapping",
        LicensedFeature.ControlDatabase => "ControlDatabase",
        LicensedFeature.ControlTools => "ControlNetworkTools",
        LicensedFeature.Cloud => "Cloud",
        LicensedFeature.OcrImport => "OcrImport",
        LicensedFeature.CadImport => "CadImport",
        LicensedFeature.ParcelReport => "ParcelReport",
        LicensedFeature.CompositePlotter => "CompositePlotter",
        LicensedFeature.EstateLayout => "EstateLayout",

        LicensedFeature.Export => "NormalSurveying",
        LicensedFeature.NewProject => "NormalSurveying",
        LicensedFeature.SurveyPlan => "NormalSurveying",
        _ => "NormalSurveying",
    };

    /// <summary>
    /// The rights a licence grants.
    /// </summary>
    /// <remarks>
    /// New form: the tier's capabilities, or the licence's explicit feature identifiers.
    /// Released form: a licence with neither tier nor features predates tiers and grants every
    /// capability except the Estate Layout Generator. Tier set but unknown to this version fails
    /// CLOSED with a reason, never "everything".
    /// </remarks>
    public static EffectiveEntitlements Effective(LicenseClaims? claims)
    {
        // A null claim set grants nothing at all, not even the core capability an unknown tier
        // keeps.
        if (claims is null)
        {
            return EffectiveEntitlements.None;
        }

        // Both must be absent to count as pre-tier; an explicit empty features list is not null
        // and is read as granting nothing beyond what the tier adds later.
        if (string.IsNullOrWhiteSpace(claims.Tier) && claims.Features is null)
        {
            // Issued before tiers existed, and said nothing about access.
            return new EffectiveEntitlements(
                TierId: null,
                TierName: "Licence (issued before tiers)",
                Basis: EntitlementBasis.Legacy,
                Features: new HashSet<string>(
                    from c in LicenseTiers.Capabilities where c.Id != "EstateLayout" select c.Id,
                    StringComparer.Ordinal));
        }

        // Reached with a blank tier only when Features is set, so a features-only licence with no
        // tier ends up in the unknown-tier branch below.
        var tier = LicenseTiers.Find(claims.Tier);

        // Fails closed to the core capability only, so a tier this build cannot read never opens
        // everything.
        if (tier is null)
        {
            // The licence names a tier this build does not know — a newer tier, or a value that is
            // not a tier at all. Only the core app remains.
            return new EffectiveEntitlements(
                TierId: claims.Tier,
                TierName: claims.Tier ?? "Unknown",
                Basis: EntitlementBasis.UnknownTier,
                Features: new HashSet<string>(["NormalSurveying"], StringComparer.Ordinal));
        }

        // Explicit identifiers replace the tier's list; capabilities defined later are still granted
        // when the tier includes them.
        IEnumerable<string> features = claims.Features ?? tier.Features;

        // When the tier's own list is used it already contains the later capabilities, so they are
        // only appended for an explicit list; duplicates collapse in the set.
        if (claims.Features is not null)
        {
            features = features.Concat(LicenseCapabilities.AddedLater.Where(tier.Includes));
        }

        // The Master check is applied after the merge, so neither an explicit list nor a
        // later-added capability can grant Estate Layout to another tier.
        return new EffectiveEntitlements(
            TierId: tier.Id,
            TierName: tier.Name,
            Basis: EntitlementBasis.Tier,
            // Estate Layout is Master-only, whatever the features list claims.
            Features: new HashSet<string>(
                features.Where(id => id != "EstateLayout" || tier.Id == "master"),
                StringComparer.Ordinal));
    }

    /// <summary>
    /// The rights of an activation — recomputed, never stored, and the SAME object the gate reads,
    /// so the interface and the enforcement cannot drift apart.
    /// </summary>
    /// <remarks>
    /// A state that is not usable grants nothing.
    /// </remarks>
    public static EffectiveEntitlements For(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Claims are ignored entirely when the state is not usable, even if they would name a
        // tier.
        return state.IsUsable ? Effective(state.Claims) : EffectiveEntitlements.None;
    }

    /// <summary>True when the current licence includes the named feature.</summary>
    public static bool IsAllowed(LicensedFeature feature, LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Checks usability itself rather than relying on Effective, so a revoked or wrong-machine
        // state with valid claims is still refused.
        return state.IsUsable && Effective(state.Claims).Has(CapabilityFor(feature));
    }

    /// <summary>
    /// True when the installation has a usable licence but its entitlement does not include the
    /// feature.
    /// </summary>
    /// <remarks>
    /// This is NOT the negation of <see cref="IsAllowed(LicensedFeature, LicenseState)"/>. An
    /// installation without a usable licence is not excluded by a tier; it needs a licence first.
    /// </remarks>
    public static bool IsExcludedByTier(LicensedFeature feature, LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // False for an unusable state, so the caller can tell "needs a licence" apart from "needs
        // a different tier".
        return state.IsUsable && !IsAllowed(feature, state);
    }

    /// <summary>
    /// Plain words for a refusal, so "not included in your licence" names WHICH licence — the thing
    /// the customer can act on — instead of leaving them to work out GEO3NEX's tier model.
    /// </summary>
    public static string NotIncludedMessage(LicensedFeature feature, LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var what = Describe(feature);
        var entitlement = For(state);

        // None arises both from an unusable state and from null claims; either way the message
        // asks for a licence rather than naming a tier.
        if (entitlement.Basis == EntitlementBasis.None)
        {
            return what + " needs an active GEO3NEX licence.";
        }

        // Ordered as LicenseTiers.Including returns them; an empty result gives "no licence tier".
        var needed = LicenseTiers.Including(CapabilityFor(feature)).Select(t => t.Name).ToArray();

        // Names every tier that includes the capability, not only the cheapest.
        string required = needed.Length switch
        {
            0 => "no licence tier",
            1 => "the " + needed[0] + " licence",
            _ => "the " + string.Join(", ", needed[..^1]) + " and " + needed[^1] + " licences",
        };

        // An unknown tier's name comes from the licence itself, so it is not repeated back as if
        // it were a real tier.
        var name = entitlement.Basis == EntitlementBasis.UnknownTier
            ? "your licence"
            : "your " + entitlement.TierName + " licence";

        return $"{what} is not included in {name}. It is included in {required}.";
    }

    /// <summary>The customer's words for a capability, never the internal identifier.</summary>
    public static string Describe(LicensedFeature feature) => feature switch
    {
        LicensedFeature.NewProject => "Creating a new project",
        LicensedFeature.SurveyPlan => "Generating survey plans",
        LicensedFeature.ControlSurvey => "Control mapping",
        LicensedFeature.ControlDatabase => "The control database",
        LicensedFeature.ControlTools => "Control points and control tools",
        LicensedFeature.Cloud => "GEO3NEX Cloud",
        LicensedFeature.OcrImport => "Importing a survey plan by OCR",
        LicensedFeature.CadImport => "Importing CAD drawings",
        LicensedFeature.ParcelReport => "Generating parcel reports",
        LicensedFeature.CompositePlotter => "The Composite Plan Plotter",
        LicensedFeature.EstateLayout => "The Estate Layout Generator",
        _ => "Exporting plans (PDF, PNG, DXF)",
    };

    /// <summary>
    /// A short, readable form of the machine identifier: its first twenty hex digits, upper case,
    /// in groups of four separated by dashes.
    /// </summary>
    public static string MachineCode(string machineId)
    {
        ArgumentNullException.ThrowIfNull(machineId);

        // Non-hex characters such as dashes or braces are dropped before counting, so a GUID
        // string yields its digits only.
        var hex = new string(machineId.ToUpperInvariant().Where(Uri.IsHexDigit).ToArray());
        // Twenty digits give five groups of four, e.g. "ABCD-EF01-2345-6789-ABCD"; a shorter id
        // leaves a short last group, and no hex digits gives an empty string.
        hex = hex.Length > 20 ? hex.Substring(0, 20) : hex;

        return string.Join('-', Enumerable.Range(0, (hex.Length + 3) / 4)
            .Select(i => hex.Substring(i * 4, Math.Min(4, hex.Length - i * 4))));
    }

    /// <summary>The address of the page where a licence for this machine is requested.</summary>
    public static Uri RequestLicenseUrl(Version version, string machineCode)
    {
        // ToString(3) throws when the version has fewer than three components.
        ArgumentNullException.ThrowIfNull(version);

        return new Uri("https://portal.example/licensing/request?product=desktop" +
            $"&version={Uri.EscapeDataString(version.ToString(3))}" +
            $"&machine={Uri.EscapeDataString(machineCode)}");
    }
}
