using DalveDex.Geometry;
using DalveDex.Survey;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace DalveDex.CAD;

/// <summary>
/// A sketched drawing: a set of layers and the entities on them. This is the editable drawing a
/// surveyor works on in CAD mode.
/// </summary>
/// <remarks>
/// A spatial index is built over the drawing's geometry so hit-testing and window selection stay
/// fast on a drawing with many thousands of entities.
/// </remarks>
public sealed class CadDrawing
{
    /// <summary>
    /// The list order is the z-order; Insert and IndexOf rely on it for undo.
    /// </summary>
    private readonly List<CadEntity> entities = [];
    private readonly Dictionary<string, CadLayer> layers = new();
    private readonly List<CadLayer> layerOrder = [];
    /// <summary>
    /// Null whenever content changes; rebuilt lazily on the next Query.
    /// </summary>
    private STRtree<CadEntity>? index;

    public CadDrawing()
    {
        foreach (string name in StandardLayers.All)
        {
            var layer = new CadLayer(name);
            layers[name] = layer;
            layerOrder.Add(layer);
        }
    }

    /// <summary>The drawing's layers, in display order (bottom first).</summary>
    public IReadOnlyList<CadLayer> Layers => layerOrder;

    /// <summary>Every entity in the drawing, in the order it was added.</summary>
    public IReadOnlyList<CadEntity> Entities => entities;

    /// <summary>Raised whenever the drawing's content changes.</summary>
    public event EventHandler? ContentChanged;

    /// <summary>The layer with the given name, or throws if there is none.</summary>
    public CadLayer Layer(string name) =>
        layers.TryGetValue(name, out CadLayer? layer)
            ? layer
            : throw new KeyNotFoundException($"The drawing has no layer named '{name}'.");

    public bool HasLayer(string name) => layers.ContainsKey(name);

    /// <summary>Adds a further layer. The standard layers are always present.</summary>
    public void AddLayer(CadLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // Layer names are unique, so a standard layer name cannot be added again.
        if (!layers.TryAdd(layer.Name, layer))
        {
            throw new ArgumentException($"A layer named '{layer.Name}' already exists.", nameof(layer));
        }

        // A new layer goes on top of the stack.
        layerOrder.Add(layer);
    }

    /// <summary>Adds an entity to the drawing, on whatever layer it names.</summary>
    public void Add(CadEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (!layers.ContainsKey(entity.LayerName))
        {
            throw new ArgumentException($"The drawing has no layer named '{entity.LayerName}'.", nameof(entity));
        }

        entities.Add(entity);
        Invalidate();
    }

    public void AddRange(IEnumerable<CadEntity> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // The event is raised once for the whole batch and not at all for an empty sequence. An
        // entity with an unknown layer throws after earlier ones were already added, and those
        // stay added.
        bool changed = false;
        foreach (CadEntity entity in items)
        {
            if (!layers.ContainsKey(entity.LayerName))
            {
                throw new ArgumentException($"The drawing has no layer named '{entity.LayerName}'.", nameof(items));
            }

            entities.Add(entity);
            changed = true;
        }

        if (changed)
        {
            Invalidate();
        }
    }

    /// <summary>Adds an entity at a position in the z-order (used by undo to restore placement).</summary>
    public void Insert(int index, CadEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        if (!layers.ContainsKey(entity.LayerName))
        {
            throw new ArgumentException($"The drawing has no layer named '{entity.LayerName}'.", nameof(entity));
        }

        // An index past the end appends rather than throwing, e.g. index 9 on 4 entities inserts
        // at 4.
        entities.Insert(Math.Min(index, entities.Count), entity);
        Invalidate();
    }

    /// <summary>The entity's current position in the z-order, or -1 if it is not in this drawing.</summary>
    public int IndexOf(CadEntity entity) => entities.IndexOf(entity);

    public bool Remove(CadEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (!entities.Remove(entity))
        {
            return false;
        }

        Invalidate();
        return true;
    }

    /// <summary>
    /// Tells the drawing that an entity's geometry changed in place (the spatial index must be
    /// refreshed). The editing tools call this after reshaping, moving or rotating an entity.
    /// </summary>
    public void NotifyGeometryChanged() => Invalidate();

    public void Clear()
    {
        // Returning early keeps an already empty drawing from raising ContentChanged.
        if (entities.Count == 0)
        {
            return;
        }

        entities.Clear();
        Invalidate();
    }

    /// <summary>The union of the bounds of every visible entity, or <c>null</c> for an empty drawing.</summary>
    public BoundingBox? VisibleExtent()
    {
        BoundingBox? extent = null;
        foreach (CadEntity entity in entities)
        {
            // Layer throws if an entity names a layer that is not in the drawing.
            CadLayer layer = Layer(entity.LayerName);
            if (!layer.IsVisible)
            {
                continue;
            }

            // Invisible layers add nothing, so a drawing whose entities are all hidden also gives
            // null.
            extent = extent is null ? entity.Bounds : extent.Value.Union(entity.Bounds);
        }

        return extent;
    }

    /// <summary>The entities whose envelope intersects a window — the basis of fast hit-tests.</summary>
    public IReadOnlyList<CadEntity> Query(BoundingBox window)
    {
        if (entities.Count == 0)
        {
            return [];
        }

        STRtree<CadEntity> tree = EnsureIndex();
        var envelope = new Envelope(window.MinEasting, window.MaxEasting, window.MinNorthing, window.MaxNorthing);
        IList<CadEntity> candidates = tree.Query(envelope);
        // Results come from the index envelopes, so a hit is only a candidate; callers still test
        // distance.
        return candidates as IReadOnlyList<CadEntity> ?? candidates.ToArray();
    }

    private STRtree<CadEntity> EnsureIndex()
    {
        if (index is not null)
        {
            return index;
        }

        // Node capacity grows with the drawing, e.g. 800 entities give 100 and anything under 88
        // gives 10.
        var tree = new STRtree<CadEntity>(Math.Max(10, entities.Count / 8));
        foreach (CadEntity entity in entities)
        {
            BoundingBox bounds = entity.Bounds;
            // NetTopologySuite envelopes must have positive extent in both axes.
            tree.Insert(
                new Envelope(
                    bounds.MinEasting,
                    Math.Max(bounds.MaxEasting, bounds.MinEasting + 1e-9),
                    bounds.MinNorthing,
                    Math.Max(bounds.MaxNorthing, bounds.MinNorthing + 1e-9)),
                entity);
        }

        // Build freezes the tree; any later change must discard it instead of inserting.
        tree.Build();
        index = tree;
        return tree;
    }

    private void Invalidate()
    {
        // Dropping the index before raising the event means handlers that query see current
        // content.
        index = null;
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }
}
