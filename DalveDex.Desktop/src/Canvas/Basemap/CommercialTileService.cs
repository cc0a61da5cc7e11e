using System.Net;
using System.Net.Http;
using SkiaSharp;

namespace DalveDex.Desktop.Canvas.Basemap;

/// <summary>
/// Fetches one commercial basemap tile using the user's own API key or token. The credential is
/// sent in the request URL as a query parameter (Esri token / Stadia api_key, per their protocols).
/// </summary>
public sealed class CommercialTileService : IDisposable
{
    private readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Reason the last fetch failed (auth, quota, …), or null. Read after a null result.</summary>
    public string? LastFailure { get; private set; }

    public async Task<SKBitmap?> FetchAsync(BasemapType provider, string credential, int z, int x, int y, CancellationToken ct)
    {
        string url = provider switch
        {
            BasemapType.Esri => $"https://ibasemaps-api.arcgis.com/arcgis/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}?token={Uri.EscapeDataString(credential)}",
            BasemapType.OpenStreetMap => $"https://tiles.stadiamaps.com/tiles/alidade_smooth/{z}/{x}/{y}.png?api_key={Uri.EscapeDataString(credential)}",
            _ => throw new ArgumentOutOfRangeException(nameof(provider)),
        };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Headers are read first so a failing status returns before the body is downloaded.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Auth and quota responses get their own messages; any other status reports its
                // numeric code.
                LastFailure = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => $"{provider} credentials were rejected.",
                    HttpStatusCode.TooManyRequests => $"{provider} quota reached. Try another basemap.",
                    _ => $"{provider} imagery could not be loaded (HTTP {(int)response.StatusCode}).",
                };
                return null;
            }
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            var bitmap = SKBitmap.Decode(bytes);
            // A successful fetch clears the previous failure, so LastFailure only describes the
            // most recent call.
            LastFailure = bitmap is null ? $"{provider} returned an unreadable tile." : null;
            return bitmap;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            LastFailure = $"{provider} is unavailable. Check your internet connection.";
            return null;
        }
    }

    public void Dispose() => client.Dispose();
}
