// Stand-in for ACadSharp (not served by the package registry): layers and the model-space record.
using ACadSharp.Entities;

namespace ACadSharp.Tables;

public sealed class Layer(string name)
{
    public string Name { get; } = name;
}

public sealed class BlockRecord(IReadOnlyList<Entity> entities)
{
    public IReadOnlyList<Entity> Entities { get; } = entities;
}
