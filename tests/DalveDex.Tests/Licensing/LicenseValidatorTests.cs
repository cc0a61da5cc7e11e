/*
 * Validates tokens signed with TestLicence's own key. Tests cover machine binding, signature and
 * format checks, a configuration that trusts no key, the clock-before-issue and offline-grace
 * rules, the expiry grace and the maximum version.
 */
using DalveDex.Licensing;

namespace DalveDex.Tests.Licensing;

public class LicenseValidatorTests
{
    private static readonly Version V1 = new(1, 2, 3, 0);

    [Fact]
    public void A_token_signed_with_a_trusted_key_is_valid_on_its_own_machine_only()
    {
        using var licence = new TestLicence();
        var token = licence.Sign(TestLicence.Claims("machine-a"));
        var now = TestLicence.Issued.AddDays(1);

        // The default claims carry tier "master".
        var state = licence.Validator().Validate(token, "machine-a", now, V1);
        Assert.Equal(LicenseStatus.Valid, state.Status);
        Assert.Equal("master", state.Claims!.Tier);

        Assert.Equal(LicenseStatus.WrongMachine, licence.Validator().Validate(token, "machine-b", now, V1).Status);
    }

    [Fact]
    public void Forged_altered_or_unreadable_tokens_are_refused_without_claims()
    {
        using var licence = new TestLicence();
        using var other = new TestLicence();
        var token = licence.Sign(TestLicence.Claims("m"));
        var forged = other.Sign(TestLicence.Claims("m"));
        // The altered token pairs a payload claiming tier "standard" with the signature of the
        // original payload, so the two no longer match.
        var altered = licence.Sign(TestLicence.Claims("m", tier: "standard")).Split('.')[0] + "." + token.Split('.')[1];
        var now = TestLicence.Issued.AddDays(1);

        // Forged and altered tokens both give InvalidSignature with no claims and the fixed
        // message.
        foreach (var bad in new[] { forged, altered })
            Assert.Equal(new LicenseState(LicenseStatus.InvalidSignature, null, "The licence is not signed by the licence server."),
                licence.Validator().Validate(bad, "m", now, V1));
        // Text that is not a token at all is Tampered rather than InvalidSignature, and null gives
        // the shared None state.
        Assert.Equal(LicenseStatus.Tampered, licence.Validator().Validate("not a token", "m", now, V1).Status);
        Assert.Same(LicenseState.None, licence.Validator().Validate(null, "m", now, V1));
    }

    [Fact]
    public void The_shipped_configuration_trusts_no_key_so_no_token_validates()
    {
        using var licence = new TestLicence();
        var validator = new LicenseValidator(LicensingConfiguration.PublicKeys(), null);

        // Even a well-formed, correctly signed token fails with InvalidSignature, so nothing is
        // usable.
        var state = validator.Validate(licence.Sign(TestLicence.Claims("m")), "m", TestLicence.Issued.AddDays(1), V1);
        Assert.Equal(LicenseStatus.InvalidSignature, state.Status);
        Assert.False(state.IsUsable);
    }

    // Expires at day 365 with a 3-day expiry grace; refresh due at day 30 with a 7-day offline grace.
    [Theory]
    [InlineData(-1, LicenseStatus.TimeTampered)]
    [InlineData(36.9, LicenseStatus.Valid)]
    [InlineData(37.1, LicenseStatus.ExpiredBlocked)]
    public void Clock_before_issue_and_offline_grace(double day, LicenseStatus expected)
    {
        using var licence = new TestLicence();
        // Day -1 is before issue, so the clock is judged set back. Day 36.9 is within refresh day
        // 30 plus 7 days of offline grace, and day 37.1 is past it.
        var state = licence.Validator().Validate(licence.Sign(TestLicence.Claims("m")), "m", TestLicence.Issued.AddDays(day), V1);
        Assert.Equal(expected, state.Status);
    }

    [Theory]
    [InlineData(366, LicenseStatus.ExpiredGracePeriod, true)]
    [InlineData(369, LicenseStatus.ExpiredBlocked, false)]
    public void Expiry_keeps_a_grace_period_then_blocks(double day, LicenseStatus expected, bool usable)
    {
        using var licence = new TestLicence();
        // Refreshed recently, so only the expiry decides.
        var claims = TestLicence.Claims("m") with { RefreshAfter = TestLicence.Issued.AddDays(day) };
        // Day 366 falls inside the 3-day grace after expiry at day 365 and stays usable; day 369
        // is past day 368 and blocked.
        var state = licence.Validator().Validate(licence.Sign(claims), "m", TestLicence.Issued.AddDays(day), V1);
        Assert.Equal((expected, usable), (state.Status, state.IsUsable));
    }

    [Fact]
    public void Max_version_compares_three_components_and_refuses_a_later_version()
    {
        using var licence = new TestLicence();
        var token = licence.Sign(TestLicence.Claims("m", maxVersion: "1.2.3"));
        var now = TestLicence.Issued.AddDays(1);

        Assert.Equal(LicenseStatus.Valid, licence.Validator().Validate(token, "m", now, new Version(1, 2, 3, 0)).Status);
        Assert.Equal(LicenseStatus.WrongProduct, licence.Validator().Validate(token, "m", now, new Version(1, 3, 0, 0)).Status);
    }
}
