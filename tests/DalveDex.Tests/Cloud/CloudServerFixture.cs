using DalveDex.Cloud;
using DalveDex.CloudServer;
using DalveDex.Tests.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace DalveDex.Tests.Cloud;

/// <summary>
/// The cloud stand-in on a free loopback port, with BRIDADEX_CLOUD_SERVER pointing at it, checking
/// licences against a key this fixture makes; <see cref="Licence"/> is a token signed with it.
/// </summary>
public sealed class CloudServerFixture : IAsyncLifetime
{
    private static readonly TestLicence Key = new();
    private WebApplication? app;

    public static string Licence { get; } = Key.Sign(TestLicence.Claims("cloud-test") with
    {
        IssuedAt = DateTimeOffset.UtcNow.AddDays(-1), ExpiresAt = DateTimeOffset.UtcNow.AddDays(365), RefreshAfter = DateTimeOffset.UtcNow.AddDays(30),
    });

    public async Task InitializeAsync()
    {
        app = CloudService.Build(["--port", "0"], Key.Keys);
        await app.StartAsync();
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("BRIDADEX_CLOUD_SERVER", address);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("BRIDADEX_CLOUD_SERVER", null);
        if (app is not null) await app.DisposeAsync();
    }
}

[CollectionDefinition("Cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudServerFixture>;

/// <summary>One computer as AppCloud sets it up: a client on CloudClient.Server(), its state folder and the sync.</summary>
internal sealed class Device
{
    public Device(string folder, string name, HttpMessageHandler? handler = null, string? licence = "")
    {
        Folder = folder;
        Client = new CloudClient(CloudClient.Server(), handler) { LicenseToken = () => licence == "" ? CloudServerFixture.Licence : licence };
        State = new CloudState(Path.Combine(folder, "state"), new PlainProtector());
        Sync = new CloudSync(Client, State, name, path => new Dictionary<string, string> { ["name"] = Path.GetFileNameWithoutExtension(path) });
    }

    public string Folder { get; }
    public CloudClient Client { get; }
    public CloudState State { get; }
    public CloudSync Sync { get; }

    public string File(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }
}

/// <summary>The tests' session sealing: none (the desktop seals with DPAPI).</summary>
internal sealed class PlainProtector : ISecretProtector
{
    public byte[] Protect(byte[] data) => data;
    public byte[] Unprotect(byte[] data) => data;
}

public abstract class CloudTestBase : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("dalvedex-cloud-").FullName;
    protected static readonly CancellationToken Ct = CancellationToken.None;

    internal Device NewDevice(string name, HttpMessageHandler? handler = null, string? licence = "")
        => new(Directory.CreateDirectory(Path.Combine(root, name)).FullName, name, handler, licence);

    /// <summary>A device signed in to a fresh account.</summary>
    internal async Task<Device> Registered(string name)
    {
        Device device = NewDevice(name);
        await device.Client.RegisterAsync($"{Guid.NewGuid():N}@example.test", "Surveyor", "pass-word", name, Ct);
        return device;
    }

    public void Dispose() => Directory.Delete(root, recursive: true);
}
