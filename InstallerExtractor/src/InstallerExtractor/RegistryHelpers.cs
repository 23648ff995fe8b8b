using System;
using Microsoft.Win32;

namespace InstallerExtractor
{
    /// <summary>
    /// Class with extansions for Registry.
    /// </summary>
    internal static class RegistryHelpers
    {
        /// <summary>
        /// Factory that define sistem registry view
        /// </summary>
        private static readonly Lazy<RegistryView> RegistryViewFactory = new Lazy<RegistryView>(() =>
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

        /// <summary>
        /// System reg. view
        /// </summary>
        private static RegistryView SystemView => RegistryViewFactory.Value;

        /// <summary>
        /// Gets value of registry
        /// </summary>
        /// <param name="keyPath">registry key path</param>
        /// <param name="keyName">registry key name</param>
        /// <param name="view">registry vew (on 64-bit processors has params Registry32 - for 32-bit applications, Registry64 - for 64-bit apllications)</param>
        /// <returns>Value of registry</returns>
        public static Object GetRegistryValue(string keyPath, string keyName, RegistryView view)
        {
            using (var localKey = GetRegistryKey(keyPath, view))
            {
                return localKey?.GetValue(keyName);
            }
        }

        /// <summary>
        /// Sets string value in registry
        /// </summary>
        /// <param name="keyPath">registry key path</param>
        /// <param name="keyName">registry key name</param>
        /// <param name="value">registry key value</param>
        /// <param name="view">registry view</param>
        /// <param name="kind">value kind in registry</param>
        public static void SetValueRegistryKey(string keyPath, string keyName, string value, RegistryView view, RegistryValueKind kind)
        {
            using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var subKey = localKey.CreateSubKey(keyPath))
            {
                subKey?.SetValue(keyName, value, kind);
            }
        }

        /// <summary>
        /// Set string value in registry
        /// </summary>
        /// <param name="keyPath">registry key path</param>
        /// <param name="keyName">registry key name</param>
        /// <param name="value">registry key value</param>
        public static void SetStringValue(string keyPath, string keyName, string value)
        {
            using (var key = GetRegistryKey32(keyPath) ?? GetRegistryKey(keyPath))
            {
                SetValueRegistryKey(keyPath, keyName, value, key?.View ?? SystemView, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Get registry view
        /// </summary>
        /// <param name="keyPath">registry key path</param>
        /// <returns>Registry view</returns>
        public static RegistryView? GetRegistryView(string keyPath)
        {
            using (var key = GetRegistryKey32(keyPath) ?? GetRegistryKey(keyPath))
            {
                return key?.View;
            }
        }

        /// <summary>
        /// Gets registry key by key path from machine regitry
        /// </summary>
        /// <param name="keyPath">registry key path</param>
        /// <param name="rights">right to open reg.key</param>
        /// <returns>Registry key object</returns>
        private static RegistryKey GetRegistryKey(string keyPath, bool rights = false)
        {
            return GetRegistryKey(keyPath, SystemView, rights);
        }

        private static RegistryKey GetRegistryKey32(string keyPath, bool rights = false)
        {
            return GetRegistryKey(keyPath, RegistryView.Registry32, rights);
        }

        private static RegistryKey GetRegistryKey(string keyPath, RegistryView view, bool rights = false)
        {
            if (string.IsNullOrEmpty(keyPath))
            {
                return null;
            }

            using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                return localKey.OpenSubKey(keyPath, rights);
            }
        }
    }
}
