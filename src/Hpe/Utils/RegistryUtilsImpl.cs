using Microsoft.Win32;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// The <see cref="IRegistryUtils"/> of the program: the Windows registry through
    /// <see cref="RegistryUtils"/>.
    /// </summary>
    public sealed class RegistryUtilsImpl : IRegistryUtils
    {
        public RegistryKey? GetRegistryKey(string keyPath, RegistryHive hive = RegistryHive.LocalMachine,
            RegistryView view = RegistryView.Registry64, bool writable = false) =>
            RegistryUtils.GetRegistryKey(keyPath, hive, view, writable);

        public object? GetRegistryValue(string keyPath, string name, object? defaultValue,
            RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64) =>
            RegistryUtils.GetRegistryValue(keyPath, name, defaultValue, hive, view);

        public T GetRegistryValue<T>(string keyPath, string name, T defaultValue,
            RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64) =>
            RegistryUtils.GetRegistryValue(keyPath, name, defaultValue, hive, view) is T value ? value : defaultValue;
    }
}
