// Stand-in for the SDM platform.
namespace SDM.Plugin.Abstractions;

public sealed class PluginMetadata
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string Description { get; init; }
    public int LoadOrder { get; init; }
}
