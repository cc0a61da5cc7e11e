/*
 * Tests for cloud failures against the loopback server of the Cloud collection. They cover
 * missing, expired and wrong credentials, absent or bad licence tokens, downloads that fail their
 * checksum, a server that cannot be reached, and the rule that plain http is allowed only for this
 * machine. Each test builds devices from CloudTestBase, and some share one device's token with
 * another.
 */
using System.Net;
using System.Net.Sockets;
using DalveDex.Cloud;

namespace DalveDex.Tests.Cloud;

/// <summary>
/// Joins the Cloud collection so the server fixture is started before the tests and the environment
/// variable points at it.
/// </summary>
[Collection("Cloud")]
public sealed class CloudFaultTests : CloudTestBase
{
    [Fact]
    public async Task A_request_without_a_live_session_is_refused()
    {
        Device none = NewDevice("none");
        // A device that has not signed in gets HTTP 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<CloudException>(() => none.Client.ProjectsAsync(Ct))).Status);
        // SyncAsync reports SignedOut as an outcome instead of throwing.
        Assert.Equal(SyncOutcome.SignedOut, (await none.Sync.SyncAsync(none.File("x.geoproj", "x"), true, Ct)).Outcome);

        // A token the service no longer knows is refused there and dropped here.
        none.Client.Token = "expired";
        Assert.Equal(401, (await Assert.ThrowsAsync<CloudException>(() => none.Client.ProjectsAsync(Ct))).Status);
        // After the 401, the client has cleared its token.
        Assert.Null(none.Client.Token);

        Device a = await Registered("A");
        // A sign-in with a wrong password throws.
        await Assert.ThrowsAsync<CloudException>(() => a.Client.SignInAsync("nobody@example.test", "wrong", "A", Ct));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not-signed-by-the-licence-server")]
    public async Task Without_a_valid_licence_token_project_calls_are_refused_and_the_session_is_kept(string? licence)
    {
        // The licence argument replaces the fixture's signed token: null sends none, and the other
        // value is an unsigned string.
        Device unlicensed = NewDevice("U", licence: licence);
        await unlicensed.Client.RegisterAsync($"{Guid.NewGuid():N}@example.test", "U", "pw", "U", Ct);
        // Registering works without a licence, but creating a project is answered with 403 and the
        // licence-required flag.
        CloudException refused = await Assert.ThrowsAsync<CloudException>(() => unlicensed.Client.CreateProjectAsync("P", null, Ct));
        Assert.True(refused.LicenseRequired);
        Assert.Equal(403, refused.Status);
        // A licence refusal does not clear the session token, unlike the 401 above.
        Assert.NotNull(unlicensed.Client.Token);
    }

    [Fact]
    public async Task A_download_whose_bytes_do_not_match_the_checksum_is_refused()
    {
        Device a = await Registered("A");
        // The Link from the upload supplies the new project's id.
        string id = (await a.Sync.UploadNewAsync(a.File("P.geoproj", "plan"), "P", Ct)).Link!.ProjectId;
        // This device's handler corrupts every response, and it borrows A's token to fetch A's
        // project.
        Device damaged = NewDevice("D", new Corrupting());
        damaged.Client.Token = a.Client.Token;
        // Version 1's bytes arrive altered, so the download throws.
        await Assert.ThrowsAsync<CloudException>(() => damaged.Client.DownloadAsync(id, 1, Ct));
    }

    [Fact]
    public async Task An_unreachable_cloud_leaves_the_change_pending_and_the_next_pass_sends_it()
    {
        Device a = await Registered("A");
        string file = a.File("P.geoproj", "one");
        await a.Sync.UploadNewAsync(file, "P", Ct);
        File.WriteAllText(file, "two");

        // Port 0 lets the system pick a free port. Stopping the listener leaves that port closed,
        // so connections to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // A second sync over the same state but aimed at the closed port, with no extra metadata.
        var offline = new CloudSync(new CloudClient(new Uri($"http://127.0.0.1:{closed}/")) { Token = a.Client.Token },
            a.State, "A", _ => new Dictionary<string, string>());
        // The failed upload is reported as Offline, and the link stays marked pending.
        Assert.Equal(SyncOutcome.Offline, (await offline.SyncAsync(file, true, Ct)).Outcome);
        Assert.True(a.State.LinkFor(file)!.Pending);

        // A pass with the working client sends the pending change and clears the flag.
        SyncResult sent = Assert.Single(await a.Sync.SyncPendingAsync(file, Ct));
        Assert.Equal((SyncOutcome.Uploaded, false), (sent.Outcome, sent.Link!.Pending));
    }

    [Fact]
    public void Plain_http_is_used_only_on_this_machine()
    {
        // The current value is saved because the fixture has set it and the other tests in the
        // collection rely on it.
        string? configured = Environment.GetEnvironmentVariable("BRIDADEX_CLOUD_SERVER");
        try
        {
            Environment.SetEnvironmentVariable("BRIDADEX_CLOUD_SERVER", "http://cloud.example.test/");
            // Plain http to another host is ignored, and the production server is used.
            Assert.Equal(CloudClient.ProductionServer, CloudClient.Server().AbsoluteUri);
            Environment.SetEnvironmentVariable("BRIDADEX_CLOUD_SERVER", "http://127.0.0.1:8080");
            // Plain http to the loopback address is kept, with a trailing slash added.
            Assert.Equal("http://127.0.0.1:8080/", CloudClient.Server().AbsoluteUri);
        }
        finally
        {
            // Restoring the saved value keeps the fixture's address for the later tests.
            Environment.SetEnvironmentVariable("BRIDADEX_CLOUD_SERVER", configured);
        }
    }

    /// <summary>Flips a byte of every answer on its way in.</summary>
    private sealed class Corrupting() : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// The real request is sent first, and then the body is read whole and replaced.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            HttpResponseMessage response = await base.SendAsync(request, ct);
            byte[] body = await response.Content.ReadAsByteArrayAsync(ct);
            // XOR with 0xFF inverts every bit of the first byte.
            body[0] ^= 0xFF;
            var content = new ByteArrayContent(body);
            response.Content = content;
            return response;
        }
    }
}
