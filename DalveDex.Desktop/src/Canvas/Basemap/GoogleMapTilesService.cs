using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace DalveDex.Desktop.Canvas.Basemap;

/// <summary>
/// On-demand tiles from the Google Map Tiles API. Unlike XYZ public tile servers,
/// this API is session-based: POST /createSession returns a short-lived session
/// which every tile request must carry, associated with your API key.
/// https://developers.google.com/maps/documentation/tile/session_management
/// Sessions are cached per key + type and reused across all tiles until
/// ~10 minutes before Google expires them.
/// </summary>
public sealed class GoogleMapTilesService : IDisposable
{
    /// <summary>
    /// The API key is appended straight after "key=", so callers escape it before concatenating.
    /// </summary>
    private const string BaseSessionUrl = "https://tile.googleapis.com/v1/createSession?key=";
    private const string BaseTileUrl = "https://tile.googleapis.com/v1/2dtiles";
    private const string BaseViewportUrl = "https://tile.googleapis.com/tile/v1/viewport";

    private readonly HttpClient httpClient;
    private readonly string region;
    private readonly bool ownsHttpClient;
    private bool disposed;

    /// <summary>
    /// Google session tokens, keyed by (apiKey, layer type). A session is
    /// cheap but not free, and Google asks callers not to churn through them;
    /// one session per key+type is reused for every tile request until it is
    /// about to expire.
    /// </summary>
    private readonly ConcurrentDictionary<(string ApiKey, BasemapType Type), (string Token, DateTimeOffset Expiry)> sessionCache = new();

    /// <summary>
    /// In-flight tile requests, keyed by the full tile URL-ish identity.
    /// GetOrAdd collapses duplicates: late renders, pan jitter and prefetch
    /// can ask for the same tile many times at once, and each would otherwise
    /// be its own HTTP round trip.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> inFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Serialises session lookups so concurrent tile misses create one session per key and type
    /// instead of racing several createSession POSTs.
    /// </summary>
    private readonly SemaphoreSlim sessionGate = new(1, 1);

    /// <summary>
    /// Lifetime each tile may be held for, learnt from response headers (see
    /// <see cref="RememberCachePolicy"/>). Absent until a tile has been
    /// fetched once this session, in which case callers fall back to their
    /// own default.
    /// </summary>
    private readonly ConcurrentDictionary<TileKey, DateTimeOffset> cacheExpiry = new();

    public GoogleMapTilesService(HttpClient? httpClient = null, string? region = null)
    {
        // Only a client built here is disposed in Dispose; a supplied client stays owned by its
        // caller.
        ownsHttpClient = httpClient is null;
        this.httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Regional image coverage is controlled by this request field, not by
        // the requesting machine's locale. The current user's region is a sane
        // default rather than a hard-coded source of blank regions.
        this.region = IsRegionCode(region) ? region! : DefaultRegion();
    }

    /// <summary>
    /// How long the cached tile behind <paramref name="key"/> may still be
    /// served, from its response headers; now when those weren't captured.
    /// </summary>
    public DateTimeOffset CacheDeadline(TileKey key)
        => cacheExpiry.GetValueOrDefault(key, DateTimeOffset.UtcNow);

    /// <summary>
    /// Attribution on the loaded imagery. Empty for sources that are our own
    /// drawing rather than someone else's photographs.
    /// </summary>
    public string Attribution { get; private set; } = string.Empty;

    /// <summary>
    /// Remember how long <paramref name="response"/> allows this tile to be
    /// kept, from the Cache-Control max-age net of any Age it already carries.
    /// Zero when neither header is present, which is the right answer when the
    /// tile source made no promise.
    /// </summary>
    private void RememberCachePolicy(HttpResponseMessage response, TileKey key)
    {
        var cacheControl = response.Headers.CacheControl;
        var age = response.Headers.Age ?? TimeSpan.Zero;
        // A no-store or no-cache response yields no max-age, so the tile's deadline becomes now.
        var maxAge = cacheControl is { NoStore: false, NoCache: false }
            ? cacheControl.MaxAge
            : null;
        // Example: max-age 3600 with Age 600 leaves 3000 seconds; an Age above max-age clamps to
        // zero on the next line.
        var remaining = maxAge.HasValue ? maxAge.Value - age : TimeSpan.Zero;
        // Clearing everything past 512 entries bounds memory; evicted tiles fall back to a
        // deadline of now.
        if (cacheExpiry.Count > 512) { cacheExpiry.Clear(); }
        cacheExpiry[key] = DateTimeOffset.UtcNow + (remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
    }

    private void Report(string? failure)
    {
        // Repeating the same message raises no event, so a burst of identical tile failures
        // notifies listeners once; null clears the failure.
        if (failure == LastFailure) { return; }
        LastFailure = failure;
        FailureChanged?.Invoke(this, failure);
    }

    public event EventHandler<string?>? FailureChanged;

    public string? LastFailure { get; private set; }

    /// <summary>
    /// Google's About Google Maps Coverage notes that some imagery types are
    /// supplied through country partners and still require a regional
    /// parameter. Use the operating system's two-letter region, falling back
    /// to the API default when Windows reports an invalid or private value.
    /// </summary>
    public static string DefaultRegion()
    {
        try
        {
            var code = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            // Reserved or numeric region names fail the two uppercase letters test and fall back
            // to "US".
            return IsRegionCode(code) ? code : "US";
        }
        catch (ArgumentException)
        {
            return "US";
        }
    }

    private static bool IsRegionCode(string? code)
        => code is { Length: 2 } && code.All(static c => c is >= 'A' and <= 'Z');

    private static async Task<string> DescribeAsync(HttpResponseMessage response, string what, CancellationToken ct)
    {
        // Google reports configuration problems in the response body. Surface
        // its message when available; otherwise keep the HTTP status visible.
        var detail = string.Empty;
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (body.RootElement.TryGetProperty("error", out var error)
                && error.TryGetProperty("message", out var message))
            {
                detail = ": " + (message.GetString() ?? string.Empty);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or HttpRequestException)
        {
            // The status line is still precise when the response has no JSON.
        }

        var failure = $"Google Maps {what} failed (HTTP {(int)response.StatusCode}{detail})";
        // Caps the message at 220 characters plus an ellipsis so a long Google error body cannot
        // flood the UI.
        return failure.Length > 220 ? failure[..220] + "…" : failure;
    }

    /// <summary>
    /// Fetch the decoded tile image for the given XYZ coordinates.
    /// </summary>
    public async Task<SKBitmap?> FetchTileAsync(string apiKey, BasemapType type, int z, int x, int y, CancellationToken cancellationToken = default)
    {
        // NASA tiles need no key, so a blank key is refused only for Google layers.
        if ((string.IsNullOrWhiteSpace(apiKey) && type != BasemapType.Nasa) || type == BasemapType.Off) { return null; }
        // The key includes the API key and layer, so the same tile coordinates for different keys
        // or types never share a download.
        var key = $"{apiKey}_{type}_{z}_{x}_{y}";

        // Concurrent requesters for the same tile share one Task. An eager
        // Task.Run would start a download per requester and throw most of
        // them away. The download itself must NOT carry any caller's
        // CancellationToken: the Task is shared, so honouring one cancel
        // would fail every other requester's WaitAsync with a
        // TaskCanceledException. Callers bring their own cancellation via
        // WaitAsync(cancellationToken) below, which abandons their wait
        // without cancelling the shared in-flight download out from under
        // its other waiters.
        var entry = inFlight.GetOrAdd(key, _
            => new Lazy<Task<byte[]?>>(() => DownloadTileAsync(apiKey, type, z, x, y, CancellationToken.None)));
        try
        {
            var bytes = await entry.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Empty or null bytes skip decoding and return null without a decode attempt.
            var decoded = bytes is { Length: > 0 } ? SKBitmap.Decode(bytes) : null;
            // A byte stream that will not decode is a tile the user never sees:
            // say what went wrong.
            if (bytes is not null)
            {
                Report(decoded is null ? "Google Maps sent a tile GEO3NEX could not read." : null);
            }
            return decoded;
        }
        finally
        {
            // Only a finished entry is removed, and only if it is still this exact Lazy, so a
            // newer request for the same key is never evicted; a failed or null result is
            // therefore retried on the next request rather than cached.
            if (entry.IsValueCreated && entry.Value.IsCompleted)
            {
                inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<byte[]?>>>(key, entry));
            }
        }
    }

    /// <summary>
    /// Download the raw bytes of one tile; null when it could not be fetched.
    /// </summary>
    private async Task<byte[]?> DownloadTileAsync(string apiKey, BasemapType type, int z, int x, int y, CancellationToken cancellationToken)
    {
        if (type == BasemapType.Nasa)
        {
            try
            {
                // GIBS uses z/y/x order, unlike the z/x/y order of the Google tile path.
                using var response = await httpClient.GetAsync(
                    $"https://gibs.earthdata.nasa.gov/wmts/epsg3857/best/BlueMarble_ShadedRelief_Bathymetry/default/GoogleMapsCompatible_Level8/{z}/{y}/{x}.jpeg",
                    cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Report($"NASA GIBS imagery request failed (HTTP {(int)response.StatusCode}).");
                    return null;
                }
                RememberCachePolicy(response, new TileKey(type, z, x, y));
                return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                Report("NASA GIBS cannot be reached. Check the network connection.");
                return null;
            }
        }

        // One retry only: the first attempt may use a stale cached session, the second always uses
        // a freshly created one.
        const int maxAttempts = 2;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var session = await GetOrCreateSessionTokenAsync(apiKey, type, cancellationToken).ConfigureAwait(false);
            // Null means session creation already reported why, so no further message is needed
            // here.
            if (string.IsNullOrEmpty(session)) { return null; }

            // The tile path passes the session as a query parameter alongside the API key.
            var url = $"{BaseTileUrl}/{z}/{x}/{y}?session={Uri.EscapeDataString(session)}&key={Uri.EscapeDataString(apiKey)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("image/jpeg"));
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("image/png"));

            try
            {
                // Reading headers first lets a failed status be handled without buffering the
                // body.
                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    RememberCachePolicy(response, new TileKey(type, z, x, y));
                    return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                }

                // Session expired or was rejected: invalidate and retry once with a fresh session.
                if ((response.StatusCode == HttpStatusCode.Forbidden ||
                     response.StatusCode == HttpStatusCode.NotFound ||
                     response.StatusCode == HttpStatusCode.BadRequest) && attempt == 0)
                {
                    // Dropping the cached session forces the next loop pass to create a new one;
                    // on the second pass these statuses are reported instead.
                    sessionCache.TryRemove((apiKey, type), out _);
                    continue;
                }

                Report(await DescribeAsync(response, "tile request", cancellationToken).ConfigureAwait(false));
                return null;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The request timeout, not the caller: show a message and
                // complete this task rather than treating it as a cancellation.
                Report("Google Maps timed out. Check your connection and retry.");
                return null;
            }
            catch (OperationCanceledException)
            {
                throw;   // the caller really was cancelled
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // Network down or TLS failure: report it once rather than throwing.
                Report("Google Maps cannot be reached. Check your connection, API configuration and billing.");
                return null;
            }
        }

        // Reached only if every attempt continued, which the attempt == 0 check rules out; kept so
        // the method compiles.
        return null;
    }

    public async Task<string?> GetOrCreateSessionTokenAsync(string apiKey, BasemapType type, CancellationToken cancellationToken = default)
    {
        await sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await CreateSessionCoreAsync(apiKey, type, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            sessionGate.Release();
        }
    }

    private async Task<string?> CreateSessionCoreAsync(string apiKey, BasemapType type, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) { return null; }
        if (type == BasemapType.Off) { return null; }

        var now = DateTimeOffset.UtcNow;
        // A session within ten minutes of expiry counts as stale, so tile requests never start
        // with one that may lapse mid-flight.
        if (sessionCache.TryGetValue((apiKey, type), out var cached) && cached.Expiry > now.AddMinutes(10))
        {
            return cached.Token;
        }

        // Every type other than Roadmap, including Nasa, is requested as satellite imagery.
        var mapType = type == BasemapType.Roadmap ? "roadmap" : (type == BasemapType.Satellite ? "satellite" : "satellite");

        var bodyObj = new
        {
            mapType = mapType,
            language = "en-US",
            region = region,
            imageFormat = type == BasemapType.Satellite ? "jpeg" : "png"
        };

        using var content = new StringContent(JsonSerializer.Serialize(bodyObj), Encoding.UTF8, "application/json");

        try
        {
            using var response = await httpClient.PostAsync(BaseSessionUrl + Uri.EscapeDataString(apiKey), content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Report(await DescribeAsync(response, "session request", cancellationToken).ConfigureAwait(false));
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("session", out var sessionEl))
            {
                var token = sessionEl.GetString();
                if (!string.IsNullOrEmpty(token))
                {
                    // Google sessions are valid for two weeks; its response
                    // supplies the exact Unix expiry, avoiding policy drift.
                    var expiry = now.AddDays(13);
                    if (doc.RootElement.TryGetProperty("expiry", out var expiryEl)
                        && long.TryParse(expiryEl.ToString(), out var expirySeconds))
                    {
                        expiry = DateTimeOffset.FromUnixTimeSeconds(expirySeconds);
                    }
                    sessionCache[(apiKey, type)] = (token, expiry);
                    return token;
                }
            }

            Report("Google Maps did not return a session.");
            return null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            Report("Google Maps session request timed out. Check your connection and retry.");
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;   // the caller really was cancelled
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            Report("Google Maps cannot be reached. Check your connection, API configuration and billing.");
            return null;
        }
    }

    /// <summary>
    /// Asks Google what imagery covers the viewport and keeps the copyright line it returns in
    /// <see cref="Attribution"/>, which must be shown with the tiles. A failed request keeps the
    /// last attribution and reports why.
    /// </summary>
    public async Task UpdateViewportAsync(string apiKey, BasemapType type, Wgs84Bounds bounds, int zoom, CancellationToken cancellationToken = default)
    {
        var session = await GetOrCreateSessionTokenAsync(apiKey, type, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(session)) { return; }
        var url = string.Create(CultureInfo.InvariantCulture,
            $"{BaseViewportUrl}?session={Uri.EscapeDataString(session)}&key={Uri.EscapeDataString(apiKey)}&zoom={zoom}&north={bounds.NorthLat}&south={bounds.SouthLat}&east={bounds.EastLon}&west={bounds.WestLon}");
        try
        {
            using var response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Report(await DescribeAsync(response, "viewport request", cancellationToken).ConfigureAwait(false));
                return;
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            Attribution = doc.RootElement.TryGetProperty("copyright", out var copyright) ? copyright.GetString() ?? string.Empty : string.Empty;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            Report("Google Maps cannot be reached. Check your connection, API configuration and billing.");
        }
    }

    /// <summary>
    /// Forces new sessions on the next tile request, for example after the API key or region
    /// changes.
    /// </summary>
    public void InvalidateSessions()
    {
        sessionCache.Clear();
    }

    public void Dispose()
    {
        if (disposed) { return; }
        disposed = true;
        // Pending tasks keep running; clearing only drops references so no new requests join them.
        sessionCache.Clear();
        inFlight.Clear();
        if (ownsHttpClient) { httpClient.Dispose(); }
    }
}
