using System.Threading;
using SkiaSharp;

namespace DalveDex.Desktop.Canvas.Basemap;

/// <summary>Thread-safe bounded LRU cache shared by one tile-source download.</summary>
public sealed class TileMemoryCache : IDisposable
{
    private readonly Lock sync = new();
    private readonly Dictionary<TileKey, LinkedListNode<CacheEntry>> index = [];
    private readonly LinkedList<CacheEntry> lruList = [];
    private readonly int capacity;
    private bool disposed;

    public TileMemoryCache(int capacity = 128)
    {
        // A capacity of zero or less is raised to one, so Add always has room for the new entry
        // after evicting.
        this.capacity = Math.Max(1, capacity);
    }

    public int Count
    {
        // Taken under the lock because Add, Use and Clear change the index from other threads.
        get { lock (sync) return index.Count; }
    }

    /// <summary>Draws a bitmap under the cache lock so another background
    /// download cannot dispose it mid-raster. A stale tile is evicted when it
    /// has already been displayed and has expired, rather than drawn again.</summary>
    public bool Use(TileKey key, Action<SKBitmap> draw)
    {
        ArgumentNullException.ThrowIfNull(draw);
        lock (sync)
        {
            // TryGet takes the same lock again; the lock is re-entrant, and TryGet also moves the
            // tile to the front of the LRU order.
            if (!TryGet(key, out var bitmap) || bitmap is null) return false;
            var node = index[key];
            // Only a tile that has been shown once is dropped on expiry, so an expired tile still
            // reaches the screen at least once.
            if (node.Value.Displayed && node.Value.Expires <= DateTimeOffset.UtcNow)
            {
                index.Remove(key);
                lruList.Remove(node);
                bitmap.Dispose();
                return false;
            }
            // Runs while the lock is held, so the callback must not call back into this cache from
            // another thread or block for long.
            draw(bitmap);
            // Entries are immutable records, so the flag is set by replacing the node's value.
            node.Value = node.Value with { Displayed = true };
            // A validator may have just expired one of the several overscan
            // tiles drawn in this pass. Evict only that tile; the rest of the
            // pass still displays while the rejected one is downloaded again.
            if (index.TryGetValue(key, out var displayed) && displayed.Value.Expires <= DateTimeOffset.UtcNow)
            {
                index.Remove(key);
                lruList.Remove(displayed);
                bitmap.Dispose();
            }
            return true;
        }
    }

    /// <summary>
    /// Returns the bitmap still owned by the cache; it may be disposed by another thread once the
    /// lock is released, so drawing should go through Use.
    /// </summary>
    public bool TryGet(TileKey key, out SKBitmap? bitmap)
    {
        lock (sync)
        {
            if (disposed)
            {
                bitmap = null;
                return false;
            }
            if (index.TryGetValue(key, out var node))
            {
                lruList.Remove(node);
                lruList.AddFirst(node);
                bitmap = node.Value.Bitmap;
                return true;
            }
            bitmap = null;
            return false;
        }
    }

    /// <summary>Adds a bitmap and disposes a replaced or LRU-evicted one. The
    /// retrieving source remains responsible for bitmaps it did not store.</summary>
    public void Add(TileKey key, SKBitmap bitmap, DateTimeOffset? expires = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // Disposal happens after the lock is released so a slow dispose does not hold up other
        // threads.
        SKBitmap? displaced = null;
        lock (sync)
        {
            // After disposal the cache takes ownership and disposes the bitmap at once, so the
            // caller must not use it after Add.
            if (disposed)
            {
                bitmap.Dispose();
                return;
            }
            if (index.TryGetValue(key, out var existing))
            {
                displaced = existing.Value.Bitmap;
                lruList.Remove(existing);
                index.Remove(key);
            }
            else if (index.Count >= capacity)
            {
                var least = lruList.Last;
                if (least is not null)
                {
                    displaced = least.Value.Bitmap;
                    index.Remove(least.Value.Key);
                    lruList.RemoveLast();
                }
            }
            var node = new LinkedListNode<CacheEntry>(new CacheEntry(
                key, bitmap, expires ?? DateTimeOffset.MaxValue));
            lruList.AddFirst(node);
            index[key] = node;
        }
        displaced?.Dispose();
    }

    public void Clear()
    {
        // Bitmaps are gathered under the lock and disposed outside it.
        List<SKBitmap> toDispose = new();
        lock (sync)
        {
            foreach (var entry in lruList) toDispose.Add(entry.Bitmap);
            index.Clear();
            lruList.Clear();
        }
        foreach (var bitmap in toDispose) bitmap.Dispose();
    }

    private sealed record CacheEntry(TileKey Key, SKBitmap Bitmap, DateTimeOffset Expires, bool Displayed = false);

    public void Dispose()
    {
        // Not locked, so two concurrent Dispose calls may both run Clear; Clear tolerates an empty
        // list.
        if (disposed) return;
        disposed = true;
        Clear();
    }
}
