/*
 * Builds LicenseService from a file store in a temporary folder, an HTTP activator aimed at the
 * configured licence server, the machine identity service and a fixed version. Tests cover the
 * case with no token, a server that refuses activation, an unparsable server setting, tokens for
 * the wrong machine or past expiry, and a clock set back. The server address comes from an
 * environment variable, which the fixture saves when constructed and restores on dispose before
 * deleting the folder.
 */
using DalveDex.LicenseServer;
using DalveDex.Licensing;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace DalveDex.Tests.Licensing;

/// <summary>LicenseService built from the real classes, as the desktop's AppLicense builds it.</summary>
public sealed class LicenseServiceTests : IDisposable
{
    private static readonly Version V1 = new(1, 0, 0, 0);
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("dalvedex-licence-");
    private readonly string? configured = Environment.GetEnvironmentVariable("BRIDADEX_LICENSE_SERVER");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BRIDADEX_LICENSE_SERVER", configured);
        folder.Delete(true);
    }

    /// <summary>
    /// The optional clock lets a test set the current time. Each call makes a new service over the
    /// same folder, so anything kept in the store carries over between services.
    /// </summary>
    private LicenseService Service(ILicenseValidator validator, Func<DateTimeOffset>? clock = null) =>
        new(new FileLicenseStore(folder.FullName), validator,
            new HttpLicenseActivator(LicensingConfiguration.Server(), null, V1.ToString(3)),
            new MachineIdentityService(), V1, clock);

    [Fact]
    public void Without_a_token_nothing_is_usable_and_the_gate_denies_every_feature()
    {
        // With the variable cleared no server is configured, so Connection reports NotConfigured.
        Environment.SetEnvironmentVariable("BRIDADEX_LICENSE_SERVER", null);
        var service = Service(new LicenseValidator(LicensingConfiguration.PublicKeys(), null));
        // LicenseGate is pointed at this service's Check, so it follows whether the current token
        // is usable.
        LicenseGate.Use(service.Check);

        Assert.False(service.Check().IsUsable);
        Assert.Equal(ServerConnection.NotConfigured, service.Connection);
        Assert.All(Enum.GetValues<LicensedFeature>(), f => Assert.False(LicenseGate.Allows(f)));
        var denied = Assert.Throws<FeatureNotLicensedException>(() => LicenseGate.Demand(LicensedFeature.Export));
        Assert.Contains("needs an active", denied.Message);
    }

    [Fact]
    public async Task Activation_against_the_stand_in_server_is_refused_and_leaves_no_token()
    {
        // Port 0 lets the server bind a free port, and the real address is read back from
        // IServerAddressesFeature.
        await using var server = RefusingLicenseServer.Build(["--port", "0"]);
        await server.StartAsync();
        var address = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("BRIDADEX_LICENSE_SERVER", address);
        Assert.True(LicensingConfiguration.Server()!.IsLoopback);
        var service = Service(new LicenseValidator(LicensingConfiguration.PublicKeys(), null));

        // The server's refusal text reaches the caller as the exception message. The connection
        // counts as Online because the server answered, and no token is stored.
        var refused = await Assert.ThrowsAsync<LicensingException>(() => service.ActivateAsync("ABCD-1234", CancellationToken.None));

        Assert.Equal(RefusingLicenseServer.Refusal, refused.Message);
        Assert.Equal(ServerConnection.Online, service.Connection);
        Assert.Null(service.InstalledToken);
        Assert.False(service.Check().IsUsable);
    }

    [Fact]
    public async Task With_no_server_configured_activation_throws_and_refresh_needs_a_token()
    {
        // An unparsable address counts as no server, so activation throws; refresh throws too,
        // with no installed token.
        Environment.SetEnvironmentVariable("BRIDADEX_LICENSE_SERVER", "not a uri");
        var service = Service(new LicenseValidator(LicensingConfiguration.PublicKeys(), null));

        await Assert.ThrowsAsync<LicensingException>(() => service.ActivateAsync("KEY", CancellationToken.None));
        await Assert.ThrowsAsync<LicensingException>(() => service.RefreshAsync(CancellationToken.None));
    }

    [Fact]
    public void Install_parks_an_expired_token_but_never_one_for_another_machine()
    {
        using var licence = new TestLicence();
        // Day 400 is past the 365-day expiry and its grace.
        var now = TestLicence.Issued.AddDays(400);
        var service = Service(licence.Validator(), () => now);

        // A token for another machine is rejected and not stored, while an expired token for this
        // machine is stored even though it reports ExpiredBlocked.
        Assert.Equal(LicenseStatus.WrongMachine, service.InstallToken(licence.Sign(TestLicence.Claims("another"))).Status);
        Assert.Null(service.InstalledToken);

        var expired = licence.Sign(TestLicence.Claims(service.MachineId));
        Assert.Equal(LicenseStatus.ExpiredBlocked, service.InstallToken(expired).Status);
        Assert.Equal(expired, service.InstalledToken);
    }

    [Fact]
    public void Setting_the_clock_back_does_not_bring_an_expired_licence_back()
    {
        using var licence = new TestLicence();
        var now = TestLicence.Issued.AddDays(10);
        var service = Service(licence.Validator(), () => now);
        // Moving RefreshAfter to day 400 leaves only expiry to decide; day 370 is past expiry plus
        // its 3-day grace.
        var claims = TestLicence.Claims(service.MachineId) with { RefreshAfter = TestLicence.Issued.AddDays(400) };
        Assert.Equal(LicenseStatus.Valid, service.InstallToken(licence.Sign(claims)).Status);

        now = TestLicence.Issued.AddDays(370);
        Assert.Equal(LicenseStatus.ExpiredBlocked, service.Check().Status);

        // Winding the clock back to day 10 still reports ExpiredBlocked, because the service keeps
        // the latest time it has seen as an anchor.
        now = TestLicence.Issued.AddDays(10);
        Assert.Equal(LicenseStatus.ExpiredBlocked, service.Check().Status);
        // The anchor is kept in the store, so a new start of the program still remembers it.
        Assert.Equal(LicenseStatus.ExpiredBlocked, Service(licence.Validator(), () => now).Check().Status);
    }
}
