using Microsoft.Win32;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// The registry reads of <see cref="RegistryUtils"/> behind an interface, so code that reads
    /// the registry can be given a fake in tests.
    /// </summary>
    public interface IRegistryUtils
    {
        /// <summary>Opens an existing key; null if it does not exist.</summary>
        RegistryKey? GetRegistryKey(string keyPath, RegistryHive hive = RegistryHive.LocalMachine,
            RegistryView view = RegistryView.Registry64, bool writable = false);

        /// <summary>Reads a value; <paramref name="defaultValue"/> if the key or the value is missing.</summary>
        object? GetRegistryValue(string keyPath, string name, object? defaultValue,
            RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64);

        /// <summary>
        /// Reads a value of type <typeparamref name="T"/>; <paramref name="defaultValue"/> if the
        /// key or the value is missing or holds another type.
        /// </summary>
        T GetRegistryValue<T>(string keyPath, string name, T defaultValue,
            RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64);
    }
}
