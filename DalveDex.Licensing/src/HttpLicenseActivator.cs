/*
 * Posts activation, refresh and deactivation requests as JSON to a licence server and turns the
 * answers into LicenseReply values or a LicensingException. All three calls go through Send, which
 * records in Connection how the server answered. It sets Offline when the post itself fails, and
 * Online once any response arrives, even a refusal. With no server configured, every call throws
 * before anything is sent.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DalveDex.Licensing;

/// <summary>
/// The licence server over HTTP: POST licensing/activate, licensing/refresh and licensing/deactivate
/// with a JSON body; a success answers { "token", "serverTime" }, a refusal any other status with
/// { "error" }. A refusal throws <see cref="LicensingException"/>; an unreachable server throws
/// the <see cref="HttpRequestException"/> it gave.
/// </summary>
public sealed class HttpLicenseActivator : ILicenseActivator
{
    private readonly HttpClient? http;
    private readonly string clientVersion;

    /// <param name="server">Null when no licence server is configured.</param>
    public HttpLicenseActivator(Uri? server, HttpMessageHandler? handler, string clientVersion)
    {
        this.clientVersion = clientVersion;
        if (server is not null)
        {
            // Without a trailing slash, resolving the relative "licensing/..." path would replace
            // the base's last segment. For a base ending in /api, the slash makes
            // licensing/activate resolve under /api/ rather than beside it.
            var address = server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");
            http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(30) };
        }

        Connection = server is null ? ServerConnection.NotConfigured : ServerConnection.NotChecked;
    }

    public bool IsConfigured => http is not null;

    /// <summary>How the last call to the server went.</summary>
    public ServerConnection Connection { get; private set; }

    /// <summary>
    /// The null-forgiving operator holds because Send with reply set to true either returns a reply
    /// or throws.
    /// </summary>
    public async Task<LicenseReply> ActivateAsync(string licenseKey, string machineId, CancellationToken cancellationToken) =>
        (await Send("activate", new { key = licenseKey, machineId, clientVersion }, true, cancellationToken).ConfigureAwait(false))!;

    public async Task<LicenseReply> RefreshAsync(string token, string machineId, CancellationToken cancellationToken) =>
        (await Send("refresh", new { token, machineId, clientVersion }, true, cancellationToken).ConfigureAwait(false))!;

    public Task DeactivateAsync(string token, string machineId, CancellationToken cancellationToken) =>
        Send("deactivate", new { token, machineId, clientVersion }, false, cancellationToken);

    private async Task<LicenseReply?> Send(string action, object body, bool reply, CancellationToken cancellationToken)
    {
        if (http is null) throw new LicensingException("No licence server is configured for this installation.");

        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync("licensing/" + action, body, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The 30-second client timeout also surfaces as TaskCanceledException, so a timeout
            // marks the server offline too. The exception is then rethrown unchanged.
            Connection = ServerConnection.Offline;
            throw;
        }

        using (response)
        {
            Connection = ServerConnection.Online;
            if (!response.IsSuccessStatusCode)
                throw new LicensingException(await Refusal(response, cancellationToken).ConfigureAwait(false));
            // Deactivation expects no reply body, so its success ends here with null.
            if (!reply) return null;

            var answer = await response.Content.ReadFromJsonAsync<Answer>(cancellationToken).ConfigureAwait(false);
            // A success status whose body has no non-empty token is still turned into a
            // LicensingException.
            return answer?.Token is { Length: > 0 } token
                ? new LicenseReply(token, answer.ServerTime)
                : throw new LicensingException("The licence server sent no licence.");
        }
    }

    private static async Task<string> Refusal(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A refusal body that is not JSON, or that carries no error text, falls through to the
        // message with the numeric status code.
        try
        {
            var answer = await response.Content.ReadFromJsonAsync<Answer>(cancellationToken).ConfigureAwait(false);
            if (answer?.Error is { Length: > 0 } error) return error;
        }
        catch (JsonException)
        {
        }

        return $"The licence server refused the request ({(int)response.StatusCode}).";
    }

    /// <summary>
    /// One record shape reads both success and refusal bodies; fields the server leaves out stay
    /// null or default.
    /// </summary>
    private sealed record Answer(string? Token, DateTimeOffset ServerTime, string? Error);
}
