using System.Collections.Generic;

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// The environment changes that give a process exactly the wanted set of Vulkan implicit layers.
/// </summary>
/// <param name="ToSet">Variables to set, by name: the disable variables of the layers to turn off.</param>
/// <param name="ToRemove">Variables to remove: the disable variables of the layers to keep on.</param>
public sealed record VulkanLayerEnvVariables(
    IReadOnlyDictionary<string, string> ToSet,
    IReadOnlyCollection<string> ToRemove);
