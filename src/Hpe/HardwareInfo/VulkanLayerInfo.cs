using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Reads the Vulkan implicit layers registered with the Vulkan loader (the manifest files listed
/// under HKLM and HKCU \SOFTWARE\Khronos\Vulkan\ImplicitLayers; a value of 0 means registered and
/// enabled) and the "disable_environment" variable each manifest declares. Setting that variable
/// makes the loader skip the layer.
/// </summary>
public sealed class VulkanLayerInfo : IVulkanLayerInfo
{
    private const string ImplicitLayersKeyPath = @"SOFTWARE\Khronos\Vulkan\ImplicitLayers";

    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly object _sync = new();
    private IReadOnlyDictionary<string, KeyValuePair<string, string>> _disableVariablesByLayer =
        new Dictionary<string, KeyValuePair<string, string>>();

    /// <summary>
    /// The names of the installed implicit layers that can be turned off, and so turned on again
    /// by choice; sorted.
    /// </summary>
    public IReadOnlyList<string> EnableableInstalledLayersNames
    {
        get
        {
            lock (_sync)
            {
                return _disableVariablesByLayer.Keys.OrderBy(name => name, StringComparer.Ordinal).ToList();
            }
        }
    }

    /// <inheritdoc />
    public void InitAndSetEnvironmentVariablesToDisableVulkanLayers()
    {
        Refresh();
        foreach (var (name, value) in GetEnvVariables(Array.Empty<string>()).ToSet)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <inheritdoc />
    public void Refresh()
    {
        var layers = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
        foreach (var manifestPath in ReadRegisteredManifestPaths())
        {
            try
            {
                foreach (var (layerName, disableVariable) in ReadManifest(File.ReadAllText(manifestPath)))
                {
                    layers[layerName] = disableVariable;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                _log.Warn($"Cannot read Vulkan layer manifest '{manifestPath}': {e.Message}");
            }
        }

        _log.Info($"Found {layers.Count} Vulkan implicit layers that can be disabled.");
        lock (_sync)
        {
            _disableVariablesByLayer = layers;
        }
    }

    /// <inheritdoc />
    public VulkanLayerEnvVariables GetEnvVariables(IEnumerable<string> enabledLayerNames)
    {
        var enabled = new HashSet<string>(enabledLayerNames ?? Array.Empty<string>(), StringComparer.Ordinal);
        var toSet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var toRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        lock (_sync)
        {
            foreach (var (layerName, (variable, value)) in _disableVariablesByLayer)
            {
                if (enabled.Contains(layerName))
                {
                    toRemove.Add(variable);
                }
                else
                {
                    toSet[variable] = value;
                }
            }
        }

        // A variable shared by an enabled and a disabled layer is left set: disabling wins.
        toRemove.ExceptWith(toSet.Keys);
        return new VulkanLayerEnvVariables(toSet, toRemove);
    }

    /// <summary>
    /// Reads the layers of one manifest (a "layer" object or a "layers" array) and, for each that
    /// declares one, its disable variable and value.
    /// </summary>
    internal static IEnumerable<(string LayerName, KeyValuePair<string, string> DisableVariable)> ReadManifest(
        string manifestJson)
    {
        using var document = JsonDocument.Parse(manifestJson);
        var root = document.RootElement;
        var layerElements = new List<JsonElement>();
        if (root.TryGetProperty("layer", out var layer) && layer.ValueKind == JsonValueKind.Object)
        {
            layerElements.Add(layer);
        }

        if (root.TryGetProperty("layers", out var layers) && layers.ValueKind == JsonValueKind.Array)
        {
            layerElements.AddRange(layers.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object));
        }

        var result = new List<(string, KeyValuePair<string, string>)>();
        foreach (var element in layerElements)
        {
            if (element.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String &&
                element.TryGetProperty("disable_environment", out var disable) &&
                disable.ValueKind == JsonValueKind.Object &&
                disable.EnumerateObject().FirstOrDefault() is { Value.ValueKind: JsonValueKind.String } variable)
            {
                result.Add((name.GetString()!,
                    new KeyValuePair<string, string>(variable.Name, variable.Value.GetString()!)));
            }
        }

        return result;
    }

    private static IEnumerable<string> ReadRegisteredManifestPaths()
    {
        var paths = new List<string>();
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(ImplicitLayersKeyPath);
                if (key == null)
                {
                    continue;
                }

                // The loader only loads manifests whose value is the DWORD 0.
                paths.AddRange(key.GetValueNames().Where(path => key.GetValue(path) is int and 0));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                                          System.Security.SecurityException)
            {
                _log.Warn($"Cannot read Vulkan implicit layers from {hive}: {e.Message}");
            }
        }

        return paths.Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
