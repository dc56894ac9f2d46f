using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Hpe.Service.DriverUtils.AmdDriverUtils;

/// <summary>
/// Finds AMD Vulkan driver manifests (amd-vulkan64.json) that an installed display driver carries in its driver store
/// folder but that no registry entry names, so the Vulkan loader would not load them, and adds them to the loader's
/// VK_ADD_DRIVER_FILES variable.
/// </summary>
public sealed class VulkanDriverInfoProvider : IVulkanDriverInfoProvider
{
    /// <summary>
    /// The loader's list of driver manifests to load besides the registered ones (separated by ';').
    /// </summary>
    internal const string AddDriverFilesVariable = "VK_ADD_DRIVER_FILES";

    internal const string AmdManifestFileName = "amd-vulkan64.json";

    /// <summary>
    /// The device class of display adapters; each numbered subkey is one installed display driver.
    /// </summary>
    private const string DisplayAdaptersKeyPath =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    private const string KhronosDriversKeyPath = @"SOFTWARE\Khronos\Vulkan\Drivers";

    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <inheritdoc />
    public void SetEnvVariablesForMissingDrivers()
    {
        var driverFolders = new List<string>();
        var registeredManifests = new List<string>();
        try
        {
            ReadDisplayDrivers(driverFolders, registeredManifests);
            registeredManifests.AddRange(ReadKhronosDrivers());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                                      System.Security.SecurityException)
        {
            _log.Warn($"Cannot read the installed Vulkan drivers: {e.Message}");
            return;
        }

        var missing = FindUnregisteredManifests(driverFolders, registeredManifests);
        if (missing.Count == 0)
        {
            return;
        }

        _log.Info($"Adding {missing.Count} unregistered Vulkan driver manifests: {string.Join(";", missing)}");
        Environment.SetEnvironmentVariable(AddDriverFilesVariable,
            AppendPaths(Environment.GetEnvironmentVariable(AddDriverFilesVariable), missing));
    }

    /// <summary>
    /// The AMD manifests in <paramref name="driverFolders"/> that <paramref name="registeredManifests"/> doesn't name
    /// (paths compared in full, ignoring case).
    /// </summary>
    internal static IReadOnlyList<string> FindUnregisteredManifests(
        IEnumerable<string> driverFolders, IEnumerable<string> registeredManifests)
    {
        var registered = new HashSet<string>(registeredManifests.Select(Path.GetFullPath),
            StringComparer.OrdinalIgnoreCase);
        return driverFolders
            .Select(folder => Path.GetFullPath(Path.Combine(folder, AmdManifestFileName)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(manifest => !registered.Contains(manifest) && File.Exists(manifest))
            .ToList();
    }

    /// <summary>
    /// <paramref name="current"/> (the variable's value; null when unset) followed by the <paramref name="paths"/> it
    /// doesn't hold yet.
    /// </summary>
    internal static string AppendPaths(string? current, IEnumerable<string> paths)
    {
        var entries = (current ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        entries.AddRange(paths.Where(path => !entries.Contains(path, StringComparer.OrdinalIgnoreCase)));
        return string.Join(";", entries);
    }

    /// <summary>
    /// Reads, for each display driver, the folder of its user-mode driver files (driver store drivers name them by
    /// full path) and the Vulkan manifests it registered.
    /// </summary>
    private static void ReadDisplayDrivers(List<string> driverFolders, List<string> registeredManifests)
    {
        using var adapters = Registry.LocalMachine.OpenSubKey(DisplayAdaptersKeyPath);
        if (adapters == null)
        {
            return;
        }

        foreach (var name in adapters.GetSubKeyNames().Where(name => name.All(char.IsDigit)))
        {
            try
            {
                using var adapter = adapters.OpenSubKey(name);
                if (adapter == null)
                {
                    continue;
                }

                driverFolders.AddRange(ReadStrings(adapter, "UserModeDriverName")
                    .Where(Path.IsPathFullyQualified)
                    .Select(path => Path.GetDirectoryName(path)!));
                registeredManifests.AddRange(ReadStrings(adapter, "VulkanDriverName")
                    .Where(Path.IsPathFullyQualified));
            }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
            {
                _log.Warn($"Cannot read display adapter {name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// The manifests registered with the Vulkan loader, enabled or not.
    /// </summary>
    private static IEnumerable<string> ReadKhronosDrivers()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(KhronosDriversKeyPath);
        return key?.GetValueNames().Where(Path.IsPathFullyQualified).ToList() ?? new List<string>();
    }

    private static IEnumerable<string> ReadStrings(RegistryKey key, string valueName) =>
        key.GetValue(valueName) switch
        {
            string value => new[] { value },
            string[] values => values,
            _ => Array.Empty<string>(),
        };
}
