/*
 * Checks the tier rules against LicenseEntitlements. A licence with no tier falls back to the
 * legacy set, and an unknown tier keeps only normal surveying. The estate layout depends on the
 * tier rather than the token's features list, and a state that is not usable grants nothing.
 */
using DalveDex.Licensing;

namespace DalveDex.Tests.Licensing;

/// <summary>The tier rules, read from the embedded tiers.json.</summary>
public class LicenseEntitlementTests
{
    /// <summary>
    /// Builds a Valid state for machine "m" with the given tier and optional features list.
    /// </summary>
    private static LicenseState Usable(string? tier, IReadOnlyList<string>? features = null) =>
        new(LicenseStatus.Valid, TestLicence.Claims("m", tier) with { Features = features }, "");

    [Fact]
    public void A_legacy_licence_gets_everything_but_the_estate_layout()
    {
        var legacy = Usable(null);
        Assert.Equal(EntitlementBasis.Legacy, LicenseEntitlements.For(legacy).Basis);
        // For a legacy licence every LicensedFeature is allowed except EstateLayout.
        Assert.All(Enum.GetValues<LicensedFeature>(),
            f => Assert.Equal(f != LicensedFeature.EstateLayout, LicenseEntitlements.IsAllowed(f, legacy)));
    }

    [Fact]
    public void An_unknown_tier_keeps_only_normal_surveying()
    {
        var unknown = Usable("platinum");
        var effective = LicenseEntitlements.For(unknown);

        Assert.Equal(EntitlementBasis.UnknownTier, effective.Basis);
        Assert.Equal(["NormalSurveying"], effective.Features);
        Assert.NotEmpty(effective.Problem);
        // Cloud counts as excluded by the tier, which differs from a refusal caused by an unusable
        // licence, as the revoked case below shows.
        Assert.True(LicenseEntitlements.IsExcludedByTier(LicensedFeature.Cloud, unknown));
    }

    [Fact]
    public void Estate_layout_is_for_the_master_tier_only_whatever_the_features_list_says()
    {
        var standard = Usable("standard", ["NormalSurveying", "EstateLayout"]);

        Assert.False(LicenseEntitlements.IsAllowed(LicensedFeature.EstateLayout, standard));
        Assert.True(LicenseEntitlements.IsAllowed(LicensedFeature.EstateLayout, Usable("master")));
        Assert.Equal(["master"], LicenseTiers.Including(LicenseCapabilities.EstateLayout).Select(t => t.Id));
        Assert.Equal("The Estate Layout Generator is not included in your Standard licence. It is included in the Master licence.",
            LicenseEntitlements.NotIncludedMessage(LicensedFeature.EstateLayout, standard));
    }

    [Fact]
    public void Claims_of_an_unusable_state_grant_nothing()
    {
        var revoked = Usable("master") with { Status = LicenseStatus.Revoked };
        Assert.Same(EffectiveEntitlements.None, LicenseEntitlements.For(revoked));
        // A revoked state is not excluded by tier, because its refusal comes from the status.
        Assert.False(LicenseEntitlements.IsExcludedByTier(LicensedFeature.Export, revoked));
    }
}
