// Stand-in for the SDM platform.
namespace SDM.Core.Resources;

public sealed record ResourceRef(string Key);
