/*
 * Draws a tiled raster basemap under the canvas from one of several imagery providers,
 * reprojecting each WGS 84 tile into the project's coordinate system. Draw finds the tiles
 * covering the camera's visible extent and paints those already in the memory cache. It hands the
 * misses to a debounced background fetch, which adds results to the cache and raises
 * RedrawRequired so the next Draw paints them. Changing the provider, key or token clears the
 * pending set, cancels the running fetch and recomputes the status, and the credential setters
 * also empty the cache. Status and redraw events are marshalled to the UI dispatcher when one is
 * available.
 */
using DalveDex.CRS;
using DalveDex.Geometry;
using Serilog;
using SkiaSharp;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalveDex.Desktop.Canvas.Basemap;

public sealed class GoogleBasemapLayer : IDisposable
{
    /// <summary>
    /// Keyed by TileKey, which includes the provider type, so tiles from different providers sit
    /// side by side without colliding.
    /// </summary>
    private readonly TileMemoryCache memoryCache;
    private readonly GoogleMapTilesService tileService;
    private readonly SKPaint tilePaint;
    private readonly SKPaint attributionBgPaint;
    private readonly SKPaint attributionTextPaint;
    private readonly SKFont attributionFont;
    private readonly Dispatcher? uiDispatcher;
    private readonly CommercialTileService commercialTiles = new();
    private BasemapType type;
    private double opacity = 1d;
    private string apiKey = string.Empty;
    private string esriToken = string.Empty;
    private string osmKey = string.Empty;
    /// <summary>
    /// Keys of the tile set the current fetch is working on, guarded by lock(pending) because the
    /// fetch task clears it from a worker thread; it lets repeated Draw calls for an unchanged
    /// viewport skip starting another fetch.
    /// </summary>
    private readonly HashSet<TileKey> pending = [];
    /// <summary>
    /// Token source of the latest background fetch; it is replaced on every new fetch and cancelled
    /// by CancelPendingFetch.
    /// </summary>
    private CancellationTokenSource? fetchCts;
    private bool disposed;
    private string status = string.Empty;
    /// <summary>
    /// Last tile range sent to UpdateViewportAsync for the Google types; a new metadata request
    /// goes out only when this string changes.
    /// </summary>
    private string viewportMetadataKey = string.Empty;
    public event EventHandler? RedrawRequired;
    public event EventHandler? StatusChanged;
    public string Status => status;
    /// <summary>
    /// An unchanged value raises nothing. Off the UI thread, with a live dispatcher, the event is
    /// posted with BeginInvoke; otherwise it is raised synchronously on the caller's thread,
    /// including when there is no dispatcher.
    /// </summary>
    private void SetStatus(string value)
    {
        if (value == status) return;
        status = value;
        var dispatcher = uiDispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess() && !dispatcher.HasShutdownStarted)
            dispatcher.BeginInvoke(() => StatusChanged?.Invoke(this, EventArgs.Empty));
        else StatusChanged?.Invoke(this, EventArgs.Empty);
    }
    public GoogleBasemapLayer(TileMemoryCache? cache = null, GoogleMapTilesService? service = null, Dispatcher? dispatcher = null)
    {
        memoryCache = cache ?? new(128); tileService = service ?? new();
        // Falls back to the application's dispatcher, which is null outside a running WPF
        // application, so events then fire on whatever thread raises them.
        uiDispatcher = dispatcher ?? Application.Current?.Dispatcher;
        // A cleared failure only wipes a status starting with "Google Maps", so credential prompts
        // and other providers' messages stay visible.
        tileService.FailureChanged += (_, failure) => { if (failure is not null) SetStatus(failure); else if (status.StartsWith("Google Maps", StringComparison.Ordinal)) SetStatus(string.Empty); };
        tilePaint = new SKPaint { IsAntialias = true };
        attributionBgPaint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, 160), Style = SKPaintStyle.Fill };
        attributionTextPaint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White,
            Style = SKPaintStyle.Fill,
        };
        attributionFont = new SKFont(
            SKTypeface.FromFamilyName(
                "Segoe UI",
                SKFontStyleWeight.SemiBold,
                SKFontStyleWidth.Normal,
                SKFontStyleSlant.Upright),
            10.5f);
    }
    /// <summary>
    /// The cache is kept because its keys include the type. The pending set and fetch are dropped
    /// so the old provider's tiles are no longer requested, and the status becomes the new type's
    /// credential prompt, or empty when its credential is set.
    /// </summary>
    public BasemapType Type { get => type; set { if (type == value) return; type = value; lock (pending) pending.Clear(); CancelPendingFetch(); SetStatus(MissingCredentialMessage()); RedrawRequired?.Invoke(this, EventArgs.Empty); } }
    /// <summary>
    /// Values are clamped to 0..1, and changes under 0.001 are ignored to avoid needless redraws;
    /// for example, 1.5 becomes 1, and if opacity is already 1 nothing happens.
    /// </summary>
    public double Opacity { get => opacity; set { var clamped = Math.Clamp(value, 0d, 1d); if (Math.Abs(opacity - clamped) < .001) return; opacity = clamped; RedrawRequired?.Invoke(this, EventArgs.Empty); } }
    /// <summary>
    /// Null becomes empty and whitespace is trimmed. A real change empties the whole tile cache for
    /// every provider and calls InvalidateSessions before refetching.
    /// </summary>
    public string ApiKey { get => apiKey; set { var trimmed = value?.Trim() ?? string.Empty; if (apiKey == trimmed) return; apiKey = trimmed; memoryCache.Clear(); tileService.InvalidateSessions(); lock (pending) pending.Clear(); CancelPendingFetch(); SetStatus(MissingCredentialMessage()); RedrawRequired?.Invoke(this, EventArgs.Empty); } }
    /// <summary>
    /// Unlike ApiKey there is no equality check, so assigning the same token again still clears the
    /// cache and cancels the fetch.
    /// </summary>
    public string EsriToken { set { esriToken = value?.Trim() ?? string.Empty; ResetProvider(); } }
    public string OsmKey { set { osmKey = value?.Trim() ?? string.Empty; ResetProvider(); } }
    /// <summary>
    /// Returns the prompt for the current type when its credential is blank; an empty result means
    /// drawing may proceed, and Off and Nasa never need a credential here.
    /// </summary>
    private string MissingCredentialMessage() => type switch
    {
        BasemapType.Satellite or BasemapType.Roadmap when string.IsNullOrWhiteSpace(apiKey) => "Google Satellite requires your Map Tiles API key. Set BRIDADEX_GOOGLE_MAPS_KEY and restart.",
        BasemapType.Esri when string.IsNullOrWhiteSpace(esriToken) => "Esri World Imagery requires an ArcGIS access token. Set BRIDADEX_ESRI_TOKEN and restart.",
        BasemapType.OpenStreetMap when string.IsNullOrWhiteSpace(osmKey) => "OpenStreetMap streets requires a Stadia Maps key. Set BRIDADEX_STADIA_MAPS_KEY and restart.",
        _ => string.Empty,
    };
    private void ResetProvider()
    {
        memoryCache.Clear();
        lock (pending) pending.Clear();
        CancelPendingFetch();
        SetStatus(MissingCredentialMessage());
        RedrawRequired?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// True only when a provider is selected and the credential it needs is present.
    /// </summary>
    public bool IsActive => type != BasemapType.Off && MissingCredentialMessage().Length == 0;
    public void Draw(SKCanvas canvas, Rendering.Camera camera, string? projectCrs)
    {
        ArgumentNullException.ThrowIfNull(canvas); ArgumentNullException.ThrowIfNull(camera);
        if (!camera.Viewport.IsUsable || type == BasemapType.Off) return;
        if (!IsActive) { SetStatus(MissingCredentialMessage()); return; }
        // The literal "Not set", in any case, is treated the same as a missing CRS.
        if (string.IsNullOrWhiteSpace(projectCrs) || projectCrs.Trim().Equals("Not set", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("Google Maps needs the project's coordinate system to place the imagery: choose one under Survey > Coordinate Reference System.");
            return;
        }
        // Two plans are needed: toWgs84 selects the tiles for the view, while fromWgs84 places
        // each tile's corners back into project coordinates.
        var toWgs84 = CrsRegistry.Default.Plan(projectCrs!, "WGS 84");
        var fromWgs84 = CrsRegistry.Default.Plan("WGS 84", projectCrs!);
        if (!toWgs84.IsAvailable || !fromWgs84.IsAvailable)
        {
            SetStatus($"Google Maps cannot place imagery for the coordinate system \"{projectCrs}\" (no transformation to WGS 84).");
            return;
        }
        // An accuracy of 1 m or more shows a warning. Otherwise only the two CRS errors above are
        // cleared, so fetch failures and other statuses persist.
        if (toWgs84.AccuracyMetres is { } accuracy && accuracy >= 1d)
            SetStatus($"Basemap alignment is approximate: {toWgs84.Summary}. Survey coordinates remain unchanged.");
        else if (status.StartsWith("Google Maps needs", StringComparison.Ordinal)
            || status.StartsWith("Google Maps cannot place", StringComparison.Ordinal))
            SetStatus(string.Empty);
        var extent = camera.VisibleExtent(); if (extent.IsDegenerate) return;
        IReadOnlyList<(int X, int Y, int Zoom)> visible = TileCoordinates.GetVisibleTiles(extent, toWgs84, camera.PixelsPerMetre);
        // NASA imagery is capped at zoom 8 by shifting indices: tile (1000, 600, 10) shifts by 2
        // to (250, 150, 8). Distinct then merges the 16 zoom-10 tiles under each coarse tile into
        // one.
        if (type == BasemapType.Nasa)
        {
            List<(int X, int Y, int Zoom)> coarse = [];
            coarse.AddRange(visible.Select(t => t.Zoom > 8 ? (t.X >> (t.Zoom - 8), t.Y >> (t.Zoom - 8), 8) : t).Distinct());
            visible = coarse;
        }
        if (visible.Count == 0) return;
        if (type is BasemapType.Satellite or BasemapType.Roadmap)
        {
            // The range uses the first tile's zoom for the whole list.
            var key = $"{type}:{visible.Min(t => t.X)}:{visible.Max(t => t.X)}:{visible.Min(t => t.Y)}:{visible.Max(t => t.Y)}:{visible[0].Zoom}";
            if (key != viewportMetadataKey)
            {
                viewportMetadataKey = key;
                // The minimum-index tile supplies the west and north edges and the maximum-index
                // tile the east and south edges of the bounds.
                var nw = TileCoordinates.TileToBoundingBox(visible.Min(t => t.X), visible.Min(t => t.Y), visible[0].Zoom);
                var se = TileCoordinates.TileToBoundingBox(visible.Max(t => t.X), visible.Max(t => t.Y), visible[0].Zoom);
                // Fire-and-forget so Draw never waits on the network; a redraw is requested once
                // the viewport update completes.
                _ = Task.Run(async () =>
                {
                    await tileService.UpdateViewportAsync(apiKey, type,
                        new Wgs84Bounds(nw.WestLon, se.SouthLat, se.EastLon, nw.NorthLat), visible[0].Zoom).ConfigureAwait(false);
                    NotifyRedraw();
                });
            }
        }
        List<(int X, int Y, int Zoom)> misses = [];
        // Opacity becomes the paint's alpha: 0.5 gives 127.5, truncated to 127.
        tilePaint.Color = SKColors.White.WithAlpha((byte)(Math.Clamp(opacity, 0, 1) * 255));
        foreach (var (x, y, zoom) in visible)
        {
            var key = new TileKey(type, zoom, x, y);
            // Use draws a hit through the callback and returns false on a miss, which is collected
            // for fetching.
            if (!memoryCache.Use(key, bitmap => DrawSingleTile(canvas, camera, fromWgs84, x, y, zoom, bitmap))) misses.Add((x, y, zoom));
        }
        // Attribution drawn into the live WPF visual: text stays sharp and it
        // remains visible regardless of the viewport raster cache.
        DrawAttributionBadge(canvas, camera.Viewport);
        // After a failed fetch, nextRetry holds new fetches back for 15 seconds; its default value
        // lets the first fetch start at once.
        if (misses.Count > 0 && DateTimeOffset.UtcNow >= nextRetry) QueueBackgroundFetch(misses, type, Credential(type));
    }
    private void DrawSingleTile(SKCanvas canvas, Rendering.Camera camera, TransformationPlan fromWgs84, int x, int y, int zoom, SKBitmap bitmap)
    {
        // Snap the drawn tile exactly onto its own WGS84 boundary so adjacent tiles
        // meet gap-free in image space.
        var bounds = TileCoordinates.TileToBoundingBox(x, y, zoom);
        try
        {
            // Corners are taken clockwise from north-west: NW, NE, SE, SW.
            var c1 = fromWgs84.Transform(new CrsCoordinate(bounds.WestLon, bounds.NorthLat));
            var c2 = fromWgs84.Transform(new CrsCoordinate(bounds.EastLon, bounds.NorthLat));
            var c3 = fromWgs84.Transform(new CrsCoordinate(bounds.EastLon, bounds.SouthLat));
            var c4 = fromWgs84.Transform(new CrsCoordinate(bounds.WestLon, bounds.SouthLat));
            var p1 = camera.ToScreen(new Coordinate(c1.X, c1.Y));
            var p2 = camera.ToScreen(new Coordinate(c2.X, c2.Y));
            var p3 = camera.ToScreen(new Coordinate(c3.X, c3.Y));
            var p4 = camera.ToScreen(new Coordinate(c4.X, c4.Y));
            float minX = (float)Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
            float maxX = (float)Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
            float minY = (float)Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
            float maxY = (float)Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));
            // Skips tiles that project to zero or negative area; comparisons with NaN are false,
            // so NaN corners are skipped too.
            if (!(maxX > minX && maxY > minY)) return;
            // The affine maps bitmap pixel (u, v) to p1 + u(p2-p1)/W + v(p4-p1)/H, drawing the
            // tile as a parallelogram; p3 only feeds the bounds check. A 256-pixel tile whose NE
            // corner lands 512 pixels right of NW gets an x scale of 2.
            var m = new SKMatrix(
                (float)((p2.X - p1.X) / bitmap.Width), (float)((p4.X - p1.X) / bitmap.Height), (float)p1.X,
                (float)((p2.Y - p1.Y) / bitmap.Width), (float)((p4.Y - p1.Y) / bitmap.Height), (float)p1.Y,
                0, 0, 1);
            using var image = SKImage.FromBitmap(bitmap);
            canvas.Save();
            try
            {
                canvas.Concat(m);
                canvas.DrawImage(image, SKRect.Create(0, 0, bitmap.Width, bitmap.Height), new SKSamplingOptions(SKFilterMode.Linear), tilePaint);
            }
            finally
            {
                canvas.Restore();
            }
        }
        catch { }
    }
    private void DrawAttributionBadge(SKCanvas canvas, Rendering.ScreenSize viewport)
    {
        var text = type switch
        {
            BasemapType.Nasa => "NASA GIBS / Blue Marble (coarse reference imagery)",
            BasemapType.Esri => "Esri, Maxar, Earthstar Geographics, GIS User Community",
            BasemapType.OpenStreetMap => "© OpenStreetMap contributors | © Stadia Maps",
            _ => $"Google Maps | {tileService.Attribution}",
        };
        // The extra 18 is 9 pixels of padding on each side, matching the left + 9 text origin.
        float width = attributionFont.MeasureText(text, attributionTextPaint) + 18;
        const float height = 22, margin = 8;
        float left = (float)viewport.Width - width - margin, top = (float)viewport.Height - height - margin;
        // The badge is left out when the viewport is too small to fit it inside the margins.
        if (left < 0 || top < 0) return;
        canvas.DrawRoundRect(new SKRoundRect(new SKRect(left, top, left + width, top + height), 4, 4), attributionBgPaint);
        canvas.DrawText(text, left + 9, top + 15.5f, SKTextAlign.Left, attributionFont, attributionTextPaint);
    }
    /// <summary>
    /// NASA and both Google types all map to the API key.
    /// </summary>
    private string Credential(BasemapType provider) => provider switch { BasemapType.Esri => esriToken, BasemapType.OpenStreetMap => osmKey, _ => apiKey };
    private DateTimeOffset nextRetry;
    private void QueueBackgroundFetch(List<(int X, int Y, int Zoom)> tiles, BasemapType fetchType, string credential)
    {
        HashSet<TileKey> requested = new(tiles.Select(t => new TileKey(fetchType, t.Zoom, t.X, t.Y)));
        // If every requested key is already pending, the running fetch covers them. Otherwise
        // pending is replaced, not merged, because the older fetch is cancelled next.
        lock (pending) { if (requested.IsSubsetOf(pending)) return; pending.Clear(); pending.UnionWith(requested); }
        CancelPendingFetch();
        var cts = new CancellationTokenSource();
        fetchCts = cts;
        var ct = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Google's Map Tiles request budget is per minute. A short coalescing
                // window lets one pan/zoom become one bounded viewport request set,
                // after which the memory/disk caches absorb repeated interactions.
                await Task.Delay(60, ct).ConfigureAwait(false);
                // Caps concurrent tile requests at six.
                using var gate = new SemaphoreSlim(6);
                var requests = tiles.Select(async tile =>
                {
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        var tileKey = new TileKey(fetchType, tile.Zoom, tile.X, tile.Y);
                        SKBitmap? fetched;
                        // Checks the cache again, since an earlier fetch may have stored the tile
                        // during the delay.
                        if (memoryCache.TryGet(tileKey, out fetched)) return;
                        fetched = fetchType is BasemapType.Esri or BasemapType.OpenStreetMap
                            ? await commercialTiles.FetchAsync(fetchType, credential, tile.Zoom, tile.X, tile.Y, ct).ConfigureAwait(false)
                            : await tileService.FetchTileAsync(credential, fetchType, tile.Zoom, tile.X, tile.Y, ct).ConfigureAwait(false);
                        // A tile that arrives after disposal, a provider switch or a credential
                        // change is disposed instead of cached. Esri and OSM tiles get the current
                        // time as their deadline; Google tiles use the deadline from the tile
                        // service.
                        if (fetched is not null) { if (disposed || type != fetchType || Credential(fetchType) != credential) { fetched.Dispose(); return; } memoryCache.Add(tileKey, fetched, fetchType is BasemapType.Esri or BasemapType.OpenStreetMap ? DateTimeOffset.UtcNow : tileService.CacheDeadline(tileKey)); NotifyRedraw(); }
                        else { nextRetry = DateTimeOffset.UtcNow.AddSeconds(15); if (fetchType is BasemapType.Esri or BasemapType.OpenStreetMap) SetStatus(commercialTiles.LastFailure ?? "Imagery could not be loaded."); }
                    }
                    finally { gate.Release(); }
                });
                await Task.WhenAll(requests).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Only the latest fetch clears pending; a cancelled older fetch finishing late
                // must not wipe the set a newer fetch owns.
                lock (pending) if (ReferenceEquals(fetchCts, cts)) pending.Clear();
            }
        }, CancellationToken.None);
    }
    private void NotifyRedraw()
    {
        // Posted at Render priority so the repaint happens on the UI thread; with no usable
        // dispatcher it is raised directly.
        if (uiDispatcher is not null && !uiDispatcher.HasShutdownStarted) uiDispatcher.BeginInvoke(DispatcherPriority.Render, () => RedrawRequired?.Invoke(this, EventArgs.Empty));
        else RedrawRequired?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Cancels and disposes the latest token source, ignoring any exception either call throws, and
    /// forgets it.
    /// </summary>
    private void CancelPendingFetch() { var cts = fetchCts; if (cts is null) return; try { cts.Cancel(); cts.Dispose(); } catch { } fetchCts = null; }
    public void Dispose()
    {
        // Repeat calls do nothing. The flag is also read by running fetch tasks so they drop tiles
        // that arrive after disposal.
        if (disposed) return; disposed = true;
        CancelPendingFetch();
        tilePaint.Dispose();
        attributionBgPaint.Dispose();
        attributionTextPaint.Dispose();
        attributionFont.Dispose();
        memoryCache.Dispose();
        tileService.Dispose();
        commercialTiles.Dispose();
    }
}
