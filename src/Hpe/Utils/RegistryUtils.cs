using System;
using Microsoft.Win32;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Registry access by key path, hive and view (the 64-bit view of HKLM unless told
    /// otherwise). Reads of a missing key or value give the default instead of throwing.
    /// </summary>
    public static class RegistryUtils
    {
        private const string CurrentVersionKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// The Windows version as major.minor.build.revision (UBR), read from the registry, which,
        /// unlike the version APIs, is not affected by compatibility shims. Falls back to
        /// <see cref="Environment.OSVersion"/> if the values are missing.
        /// </summary>
        public static Version WindowsOsVersion
        {
            get
            {
                if (GetRegistryValue(CurrentVersionKeyPath, "CurrentMajorVersionNumber", null) is int major &&
                    GetRegistryValue(CurrentVersionKeyPath, "CurrentMinorVersionNumber", null) is int minor &&
                    GetRegistryValue(CurrentVersionKeyPath, "CurrentBuildNumber", null) is string buildText &&
                    int.TryParse(buildText, out int build))
                {
                    int revision = GetRegistryValue(CurrentVersionKeyPath, "UBR", null) is int ubr ? ubr : 0;
                    return new Version(major, minor, build, revision);
                }

                return Environment.OSVersion.Version;
            }
        }

        /// <summary>
        /// Opens an existing key; null if it does not exist.
        /// </summary>
        public static RegistryKey? GetRegistryKey(
            string keyPath,
            RegistryHive registryHive = RegistryHive.LocalMachine,
            RegistryView registryView = RegistryView.Registry64,
            bool writable = false)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView);
            return baseKey.OpenSubKey(keyPath, writable);
        }

        /// <summary>
        /// Opens the key, creating it and any missing parents first.
        /// </summary>
        public static RegistryKey CreateRegistryKey(
            string keyPath,
            RegistryHive registryHive = RegistryHive.LocalMachine,
            RegistryView registryView = RegistryView.Registry64,
            bool writable = false)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView);
            return baseKey.CreateSubKey(keyPath, writable);
        }

        /// <summary>
        /// Reads a value; <paramref name="defaultValue"/> if the key or the value is missing. An
        /// empty <paramref name="name"/> reads the key's default value. With
        /// <paramref name="doNotExpandEnvironmentNames"/>, REG_EXPAND_SZ text is returned as
        /// stored.
        /// </summary>
        public static object? GetRegistryValue(
            string keyPath,
            string name,
            object? defaultValue,
            RegistryHive registryHive = RegistryHive.LocalMachine,
            RegistryView registryView = RegistryView.Registry64,
            bool doNotExpandEnvironmentNames = false)
        {
            using RegistryKey? key = GetRegistryKey(keyPath, registryHive, registryView);
            if (key == null)
            {
                return defaultValue;
            }

            return key.GetValue(
                name,
                defaultValue,
                doNotExpandEnvironmentNames ? RegistryValueOptions.DoNotExpandEnvironmentNames : RegistryValueOptions.None);
        }

        /// <summary>
        /// Writes a value, creating the key if needed. Returns false if the registry refused it
        /// (no access, or the key is being deleted).
        /// </summary>
        public static bool SetRegistryValue(
            string keyPath,
            string name,
            object value,
            RegistryValueKind valueKind,
            RegistryHive registryHive = RegistryHive.LocalMachine,
            RegistryView registryView = RegistryView.Registry64)
        {
            try
            {
                using RegistryKey key = CreateRegistryKey(keyPath, registryHive, registryView, writable: true);
                key.SetValue(name, value, valueKind);
                return true;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
            {
                return false;
            }
        }
    }
}
