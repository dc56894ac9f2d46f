using Microsoft.Win32;

namespace Google.Play.Games.Logging;

/// <summary>
/// Removes Windows "run this program in compatibility mode for ..." layers, which make the
/// service and emulator see an older Windows version, from the process environment
/// (<c>__COMPAT_LAYER</c>) and from the AppCompatFlags registry entries of an executable; and
/// turns on the DirectX optimizations for windowed games for an executable.
/// </summary>
public static class CompatibilityFixer
{
    internal const string CompatLayerVariable = "__COMPAT_LAYER";

    private const string LayersKeyPath = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string UserGpuPreferencesKeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string SwapEffectUpgradeSetting = "SwapEffectUpgradeEnable";

    /// <summary>
    /// The layers that emulate an older Windows version.
    /// </summary>
    private static readonly HashSet<string> _osVersionLayers = new(StringComparer.OrdinalIgnoreCase)
    {
        "WIN95", "WIN98", "NT4SP5", "WIN2000", "WINXP", "WINXPSP2", "WINXPSP3", "WINSRV03SP1",
        "WINSRV08SP1", "VISTARTM", "VISTASP1", "VISTASP2", "WIN7RTM", "WIN8RTM", "WIN81RTM",
    };

    /// <summary>
    /// Strips the OS-version layers from this process's <c>__COMPAT_LAYER</c> variable (which the
    /// child processes inherit). Returns true if it changed.
    /// </summary>
    public static bool FixCompatLayerEnvironmentVariable()
    {
        var value = Environment.GetEnvironmentVariable(CompatLayerVariable);
        if (!TryStripLayers(value, out var stripped))
        {
            return false;
        }

        Environment.SetEnvironmentVariable(CompatLayerVariable, stripped);
        return true;
    }

    /// <summary>
    /// Strips the OS-version layers from the AppCompatFlags entries of
    /// <paramref name="executablePath"/> for the current user and the machine (the machine entry
    /// only when it is writable). <paramref name="isX86App"/> picks the 32-bit registry view.
    /// Returns true if any entry changed.
    /// </summary>
    public static bool FixCompatLayerRegistry(string executablePath, bool isX86App)
    {
        ArgumentNullException.ThrowIfNull(executablePath);
        var view = isX86App ? RegistryView.Registry32 : RegistryView.Registry64;
        var changed = false;
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            RegistryKey? layersKey;
            try
            {
                layersKey = baseKey.OpenSubKey(LayersKeyPath, writable: true);
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException)
            {
                // The machine-wide entries need elevation; without it they are left alone.
                continue;
            }

            using (layersKey)
            {
                if (layersKey?.GetValue(executablePath) is not string value ||
                    !TryStripLayers(value, out var stripped))
                {
                    continue;
                }

                if (stripped == null)
                {
                    layersKey.DeleteValue(executablePath, throwOnMissingValue: false);
                }
                else
                {
                    layersKey.SetValue(executablePath, stripped, RegistryValueKind.String);
                }

                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Sets <c>SwapEffectUpgradeEnable=1</c> in the current user's DirectX GPU preference of
    /// <paramref name="executablePath"/>, keeping its other settings.
    /// </summary>
    public static void UpgradeDirectXUserGpuPreference(string executablePath)
    {
        ArgumentNullException.ThrowIfNull(executablePath);
        using var key = Registry.CurrentUser.CreateSubKey(UserGpuPreferencesKeyPath, writable: true);
        var current = key.GetValue(executablePath) as string;
        key.SetValue(executablePath, WithSetting(current, SwapEffectUpgradeSetting, "1"), RegistryValueKind.String);
    }

    /// <summary>
    /// Removes the OS-version layers from a layer list such as "~ WIN7RTM HIGHDPIAWARE".
    /// Returns false when there is nothing to remove; <paramref name="stripped"/> is null when no
    /// layer is left.
    /// </summary>
    internal static bool TryStripLayers(string? layers, out string? stripped)
    {
        stripped = layers;
        if (string.IsNullOrWhiteSpace(layers))
        {
            return false;
        }

        var tokens = layers.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var kept = tokens.Where(t => !_osVersionLayers.Contains(t)).ToList();
        if (kept.Count == tokens.Length)
        {
            return false;
        }

        // "~" only flags the layers that follow; alone it means nothing.
        stripped = kept.Any(t => t != "~") ? string.Join(' ', kept) : null;
        return true;
    }

    /// <summary>
    /// Sets <paramref name="name"/> to <paramref name="value"/> in a "Name=Value;Name=Value;"
    /// settings string.
    /// </summary>
    internal static string WithSetting(string? settings, string name, string value)
    {
        var entries = (settings ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(e => !e.Split('=')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            .Append($"{name}={value}");
        return string.Join(';', entries) + ";";
    }
}
